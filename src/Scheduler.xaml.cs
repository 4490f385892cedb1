/*
 * Lets the user schedule a script to run, either once or on a recurrence, and lists existing
 * events for deletion. ReLoad fetches the script listing, groups it by project into projectList,
 * binds the event list to the grid and clears the inputs. The selection handlers then enable the
 * form step by step: a chosen project fills the script list, a chosen script enables date and
 * time, and a chosen recurrence fills the repeat counts. Saving sends the assembled schedule with
 * AEventSave and calls ReLoad again. Deleting sends the selected row's event name with
 * AEventDelete.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Input;
using BCommon;
using MelvaVex.Proxy;

namespace MelvaVex
{
	public partial class Scheduler : Window
	{
		/// <summary>
		/// One project with its scripts; the three lists run in parallel, so index i in each
		/// describes the same script, and AddEntry appends to all three together to keep them
		/// aligned.
		/// </summary>
		public class ProjectEntry
		{
			public string name;
			public List<string> scripts = new List<string>();
			public List<string> descriptions = new List<string>();
			public List<string> dateCreated = new List<string>();

			public override string ToString()
			{
				return name;
			}
		}

		public class EventSchedule
		{
			public string name;
			public string project;
			public string script;
			public List<DateTime> dateTimeToRun = new List<DateTime>();

			public override string ToString()
			{
				return script;
			}
		}

		/// <summary>
		/// Rebuilt on every ReLoad and used as the project combo's items.
		/// </summary>
		List<ProjectEntry> projectList = new List<ProjectEntry>();
		List<EventSchedule> eventList = new List<EventSchedule>();

		List<DateTime> events = new List<DateTime>();

		/// <summary>
		/// Set by a save attempt and cleared again when the save fails or the window is cancelled.
		/// </summary>
		public string selectedProject = "";
		public string selectedScript = "";

		public Scheduler()
		{
			InitializeComponent();
			UISystem.Style(this);
			Login.Scale(this, gmain);
			Closing += FormClosing;
			ReLoad();
			PopulateTimeCombos();
			// Recurrence controls stay disabled until the recurring checkbox is checked.
			EnableRecurring(false);
		}

		private void EnableRecurring(bool v)
		{
			cboRecurrence.IsEnabled = v;
			cboRepeated.IsEnabled = v;
			dtEndDate.IsEnabled = v;
		}

		private void ReLoad()
		{
			// A fresh list stops a reload from appending the scripts a second time to the existing
			// entries.
			projectList = new List<ProjectEntry>();
			// Paired with the call in finally, so the busy state ends even if a fetch throws.
			BTools.BusyThenWaitForRendered();
			try
			{
				AScriptLS lP = new AScriptLS(true);
				lP.Execute();
				if (lP.Succeeded())
				{
					// The listing's name, projectName, description and dateCreated lists are read
					// by the same index, and each row is folded into its project.
					for (int i = 0; i < lP.name.Count; i++)
					{
						AddEntry(lP.projectName[i], lP.name[i], lP.description[i], lP.dateCreated[i]);
					}
				}
				cboProject.ItemsSource = projectList;
				cboProject.Items.Refresh();

				AEventList lEJ = new AEventList();
				lEJ.Execute();

				// Clears the form so each reload, including the one after a save, starts with
				// empty inputs.
				cboTime.SelectedIndex = -1;
				cboRepeated.SelectedIndex = -1;
				cboRecurrence.SelectedIndex = -1;

				dtgEvents.ItemsSource = lEJ.GetAsDataTable().DefaultView;

				dtDate.SelectedDate = null;
				dtDate.DisplayDate = DateTime.Today;
				chkRecurring.IsChecked = false;
				dtEndDate.SelectedDate = null;
				dtEndDate.DisplayDate = DateTime.Today;
			}
			finally
			{
				BTools.WaitForRenderedThenDone();
			}
		}

		/// <summary>
		/// Searches linearly by project name: rows (P1,a), (P2,b), (P1,c) give P1 with [a,c] and P2
		/// with [b], with projects in order of first appearance.
		/// </summary>
		private void AddEntry(string p, string s, string d, string dc)
		{
			ProjectEntry lPE;
			foreach (ProjectEntry pE in projectList)
			{
				if (pE.name == p)
				{
					pE.scripts.Add(s);
					pE.descriptions.Add(d);
					pE.dateCreated.Add(dc);
					return;
				}
			}
			lPE = new ProjectEntry();
			lPE.name = p;
			lPE.scripts.Add(s);
			lPE.descriptions.Add(d);
			lPE.dateCreated.Add(dc);
			projectList.Add(lPE);
		}

		private void PopulateTimeCombos()
		{
			List<string> times = new List<string>();
			// Builds 48 half-hour slots; h=7 gives "07:00" and "07:30", and h=23 gives "23:30".
			for (int h = 0; h <= 23; h++)
			{
				string hs = h.ToString();
				if (h <= 9)
				{
					hs = "0" + hs;
				}
				times.Add(hs + ":00");
				times.Add(hs + ":30");
			}
			cboTime.ItemsSource = times;

			List<string> recurrence = new List<string>();
			// The blank placeholder falls to the default case of the recurrence handler, which
			// disables the repeat count.
			recurrence.Add(" ");
			recurrence.Add("Hourly");
			recurrence.Add("Daily");
			cboRecurrence.ItemsSource = recurrence;
		}

		private void FormClosing(object? sender, CancelEventArgs e)
		{
			MainWindow.main.Focus();
		}

		private void btnSave_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// A missing project, script, time, recurrence or count makes these casts or
				// ToString calls throw, and the catch turns that into the "required values"
				// message.
				selectedProject = (cboProject.SelectedItem as ProjectEntry).name;
				selectedScript = cboScript.SelectedItem.ToString();
				string d;
				d = (dtDate.SelectedDate ?? throw new Exception("Invalid date")).ToShortDateString();
				string t = cboTime.SelectedValue.ToString();

				// The date is formatted as text and parsed back with the time; both steps use the
				// current culture, so a chosen day plus "14:30" becomes 14:30 on that day.
				DateTime dt = DateTime.Parse(d + " " + t);

				if (chkRecurring.IsChecked == true)
				{
					string r = cboRecurrence.SelectedItem.ToString();
					string rCount = cboRepeated.SelectedValue.ToString();
					DateTime endDate = dtEndDate.SelectedDate ?? throw new Exception("Invalid end date");

					// Timestamps are sent as 24-hour "yyyy-MM-dd HH:mm:ss" strings together with
					// the recurrence name and repeat count.
					new AEventSave(selectedProject, selectedScript, dt.ToString("yyyy-MM-dd HH:mm:ss"), r, rCount, endDate.ToString("yyyy-MM-dd HH:mm:ss")).Execute();
					dtDate.SelectedDate = null;
					MessageDialog.Show("Event created");
					ReLoad();
				}
				else
				{
					new AEventSave(selectedProject, selectedScript, dt.ToString("yyyy-MM-dd HH:mm:ss")).Execute();
					ReLoad();
				}
			}
			catch
			{
				MessageDialog.Show("Please input all required values for schedule");
				selectedProject = "";
				selectedScript = "";
			}
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			selectedProject = "";
			selectedScript = "";
			this.Close();
		}

		private void cboProject_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			var lPE = cboProject.SelectedItem as ProjectEntry;

			if (lPE == null)
			{
				cboScript.ItemsSource = null;
			}
			else
			{
				cboScript.ItemsSource = lPE.scripts;
			}

			// Refresh makes the script combo redraw for the new or cleared source.
			cboScript.Items.Refresh();
		}

		private void cboRecurrence_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			List<int> repeatCounts = new List<int>();

			int repeatLimit = 0;

			if (cboRecurrence.SelectedItem is string selectedRecurrence)
			{
				switch (selectedRecurrence)
				{
					case "Daily":
						repeatLimit = 15;
						cboRepeated.IsEnabled = true;
						lblRepeat.Content = "days";
						break;

					case "Hourly":
						repeatLimit = 15;
						cboRepeated.IsEnabled = true;
						lblRepeat.Content = "hours";
						break;

					case "Weekly":
						repeatLimit = 7;
						cboRepeated.IsEnabled = true;
						lblRepeat.Content = "weeks";
						break;

					case "Monthly":
						repeatLimit = 3;
						cboRepeated.IsEnabled = true;
						lblRepeat.Content = "months";
						break;

					default:
						cboRepeated.IsEnabled = false;
						lblRepeat.Content = "";
						break;
				}
			}
			else
			{
				cboRepeated.IsEnabled = false;
				lblRepeat.Content = "";
			}

			// Daily and Hourly give counts 1 to 15, and any other value leaves the list empty.
			for (int i = 1; i <= repeatLimit; i++)
			{
				repeatCounts.Add(i);
			}
			cboRepeated.ItemsSource = repeatCounts;
		}

		private void cboScript_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			bool isScriptSelected = false;
			if (cboScript.SelectedValue != null)
			{
				isScriptSelected = true;
			}

			dtDate.IsEnabled = isScriptSelected;
			cboTime.IsEnabled = isScriptSelected;
		}

		private void btnDeleteEvent_Click(object sender, RoutedEventArgs e)
		{
			if (dtgEvents.SelectedItem == null)
			{
				MessageDialog.Show("No event selected");
			}
			else
			{
				if (dtgEvents.SelectedItem is DataRowView lRow)
				{
					// Column 8 of the grid row is taken as the event name passed to the delete
					// call.
					string lName = lRow.Row.ItemArray[8].ToString();
					BTools.BusyThenWaitForRendered();
					try
					{
						new AEventDelete(lName).Execute();
					}
					finally
					{
						BTools.WaitForRenderedThenDone();
					}
					MessageDialog.Show("Event deleted");
					ReLoad();
				}
				else
				{
					MessageDialog.Show("Error deleting event");
				}
			}
		}

		/// <summary>
		/// The delete button is enabled once the grid has a selection; this handler never disables
		/// it.
		/// </summary>
		private void dtgEvents_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (dtgEvents.SelectedValue != null)
			{
				btnDeleteEvent.IsEnabled = true;
			}
		}

		private void chkRecurring_Checked(object sender, RoutedEventArgs e)
		{
			EnableRecurring(true);
		}

		private void chkRecurring_Unchecked(object sender, RoutedEventArgs e)
		{
			EnableRecurring(false);
		}
	}
}
