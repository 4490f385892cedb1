// Stand-in for Telerik UI for WPF (RadSyntaxEditor), which no package registry here serves. The
// editor is a WPF TextBox whose text is kept in its TextDocument.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.SyntaxEditor.Core.Text;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A multi-line text editor. Setting Document shows its text; typing writes the text back to
    /// the Document and raises DocumentContentChanged.
    /// </summary>
    public class RadSyntaxEditor : TextBox
    {
        private TextDocument document = new TextDocument("");
        private bool showingDocument;

        public RadSyntaxEditor()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            FontFamily = new FontFamily("Consolas");
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        public event EventHandler<TextContentChangedEventArgs> DocumentContentChanged;

        public TextDocument Document
        {
            get { return document; }
            set
            {
                document = value ?? new TextDocument("");
                showingDocument = true;
                Text = document.CurrentSnapshot.GetText();
                showingDocument = false;
            }
        }

        public TaggersRegistry TaggersRegistry { get; } = new TaggersRegistry();

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (!showingDocument)
            {
                document.SetText(Text);
                DocumentContentChanged?.Invoke(this, new TextContentChangedEventArgs());
            }
        }
    }

    /// <summary>The taggers registered with an editor; this stand-in keeps them but colours nothing.</summary>
    public class TaggersRegistry
    {
        private readonly List<object> taggers = new List<object>();

        public void RegisterTagger(object tagger)
        {
            taggers.Add(tagger);
        }
    }
}

namespace Telerik.Windows.SyntaxEditor.Core.Text
{
    /// <summary>The text an editor shows.</summary>
    public class TextDocument
    {
        private TextSnapshot snapshot;

        public TextDocument(string text)
        {
            snapshot = new TextSnapshot(text ?? "");
        }

        public TextSnapshot CurrentSnapshot
        {
            get { return snapshot; }
        }

        internal void SetText(string text)
        {
            snapshot = new TextSnapshot(text ?? "");
        }
    }

    public class TextSnapshot
    {
        private readonly string text;

        internal TextSnapshot(string text)
        {
            this.text = text;
        }

        public string GetText()
        {
            return text;
        }
    }

    public class TextContentChangedEventArgs : EventArgs
    {
    }
}
