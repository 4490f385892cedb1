/*
 * Samples the start of a server-side data file, guesses its delimiter, encoding format and column
 * names, then asks the server to guess column types and writes the result back into a script
 * entry. AnalyzeFile runs the whole pipeline. LoadFromServer reads the sample, LoadFile cuts it
 * into lines, the delimiter is chosen by character counts, and ProcessFile builds one GridItem per
 * header field in vm. AutoGuess then sends a GuessDataTypes command and maps the returned types
 * onto the grid. ApplyGuess must run after all this, because it reads vm, delimiter, fileFormat
 * and hasHeaders from the same instance.
 */
using BCommon;
using MelvaVex;
using MelvaVex.Proxy;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.IO;

namespace GallaRio.Script
{
    internal class AutoGuesser
    {
        /// <summary>
        /// AnalyzeFile always resets this to true, so the first line is taken as column names and
        /// is skipped by the server's type guess.
        /// </summary>
        public bool hasHeaders = true;
        /// <summary>
        /// Column grid built by ProcessFile; it stays null, or keeps an earlier grid, when the file
        /// could not be read.
        /// </summary>
        public AutoGuessDefinition vm;
        public string txtFilename;
        public string fileFormat;
        /// <summary>
        /// After a successful read this is one of "COMMA", "TAB", "SEMI-COLON", "HSTART" or "PIPE";
        /// it is sent to the server and written into the script.
        /// </summary>
        public string delimiter;

        AReadFile lastFileRead;
        /// <summary>
        /// The character that matches delimiter and is used by Split; it stays a tab until a file
        /// has been read.
        /// </summary>
        private char delimiChar = '\t';

        private int linesRead = 0;
        /// <summary>
        /// Up to 1000 sample lines filled by LoadFile; only the first linesRead entries are valid.
        /// </summary>
        private string[] lines;

        /// <summary>
        /// Returns true only when the file was read, every column name is valid and the server
        /// guess succeeded; any exception gives false.
        /// </summary>
        public bool AnalyzeFile(BsonDocument createTableDefintion)
        {
            try
            {
                this.txtFilename = createTableDefintion["filename"].AsString;
                hasHeaders = true;
                LoadFromServer();

                return AutoGuess();
            }
            catch (Exception ex)
            {
            }

            return false;
        }

        /// <summary>
        /// Column names are checked before anything is sent, so a single invalid name returns false
        /// without contacting the server.
        /// </summary>
        public bool AutoGuess()
        {
            try
            {
                BsonArray fieldnames = new BsonArray();
                BsonArray fieldList = new BsonArray();
                BsonArray fields = new BsonArray();

                foreach (var item in this.vm.GridItems)
                {
                    if (!UIStructure.ValidObjectName(item.Name))
                    {
                        return false;
                    }

                    fields.Add(item.Name);

                    SystemMetadata.fieldDataFormats.GetDefinitionFromDescription((item.Type));
                    string def = item.Name + "|" + "SKIP";
                    fieldList.Add(def);
                    fieldnames.Add(item.Name);
                }
                // The server guesses types from the file itself, using the listed field names, the
                // detected format and delimiter, and skips the header line when hasHeaders is set.
                BsonDocument command = new BsonDocument
                {
                    { "method", "GuessDataTypes" },
                    { "filename", BTools.GetTranslatedFilename(this.txtFilename) },
                    { "fields", fieldnames},
                    { "fileFormat", this.fileFormat },
                    { "skipFirstLine", this.hasHeaders },
                    { "delimiter", this.delimiter }
                };

                List<int> indexesOfPossibleIntegers = new List<int>();

                try
                {
                    ARaw result = new ARaw(command);
                    result.Execute();
                    int i = 0;
                    if (result.Succeeded())
                    {
                        // Response types are matched to grid rows by position through i, so the
                        // server must return them in field order and no more of them than there
                        // are rows.
                        foreach (BsonDocument theField in result.response["types"].AsBsonArray)
                        {
                            string fieldType = theField["fieldType"].AsString;
                            string dataType = theField["dataType"].AsString;
                            string dataSize = theField["dataSize"].AsString;
                            string dataName = theField["name"].AsString;
                            string dateFormat = theField.GetString("dateFormat");
                            string dateTimeFormat = theField.GetString("datetimeFormat");

                            if (fieldType == "discrete")
                            {
                                if (dataSize == "integer" || dataName.ToLower().EndsWith("id"))
                                {
                                    if (dataType == "integer" || dataType == "longinteger")
                                    {
                                        indexesOfPossibleIntegers.Add(i);
                                    }
                                }
                            }

                            // The lookup key depends on the kind of field: dates use the data type
                            // alone, discrete fields use all three parts, and other fields leave
                            // the size off. For example, discrete/integer/integer gives
                            // "DISCRETE|INTEGER|INTEGER", a continuous string gives
                            // "CONTINUOUS|STRING|", and a datetime gives "DATETIME".
                            string compare = "";
                            if (dataType == "date" || dataType == "datetime")
                            {
                                compare = dataType;
                            }
                            else if (fieldType == "discrete")
                            {
                                compare = fieldType + "|" + dataType + "|" + dataSize;
                            }
                            else
                            {
                                compare = compare + fieldType + "|" + dataType + "|";
                            }

                            compare = compare.ToUpper();

                            // Only rows still at the default "SKIP" take the guess, so types
                            // already set on the grid are kept.
                            if (this.vm.GridItems[i].Type == "SKIP")
                            {
                                this.vm.GridItems[i].Length = "";
                                // The key is looked up in the current format definitions first and
                                // then in the previous set; a match supplies the description that
                                // is shown as the type.
                                int indexof = SystemMetadata.fieldDataFormats.definitions.IndexOf(compare);
                                if (indexof != -1)
                                {
                                    this.vm.GridItems[i].Type = SystemMetadata.fieldDataFormats.descriptions[indexof];
                                }
                                else
                                {
                                    if (SystemMetadata.fieldDataFormats.PreviousFieldDataFormats != null)
                                    {
                                        indexof = SystemMetadata.fieldDataFormats.PreviousFieldDataFormats.definitions.IndexOf(compare);
                                        if (indexof != -1)
                                        {
                                            this.vm.GridItems[i].Type = SystemMetadata.fieldDataFormats.PreviousFieldDataFormats.descriptions[indexof];
                                        }
                                    }
                                }

                                // With no match in either set, only date and datetime still get a
                                // type, taken from the key itself, along with the server's format
                                // when it sent a non-empty one; other rows stay "SKIP".
                                if (indexof == -1)
                                {
                                    if (compare == "DATE")
                                    {
                                        this.vm.GridItems[i].Type = compare;
                                        if (dateFormat != "")
                                        {
                                            this.vm.GridItems[i].format = dateFormat;
                                        }
                                    }
                                    else if (compare == "DATETIME")
                                    {
                                        this.vm.GridItems[i].Type = compare;
                                        if (dateTimeFormat != "")
                                        {
                                            this.vm.GridItems[i].format = dateTimeFormat;
                                        }
                                    }
                                }
                                // Continuous strings carry the length the server measured, while
                                // other types leave Length empty.
                                if (this.vm.GridItems[i].Type == "STRING CONTINUOUS")
                                {
                                    this.vm.GridItems[i].Length = theField["length"].AsInt32.ToString();
                                }
                            }
                            i++;
                        }
                    }
                    // This returns false when the server call did not succeed, and the grid
                    // then keeps its prior types.
                    return result.Succeeded();
                }
                catch
                {

                }
            }
            catch
            {

            }

            return false;
        }       

        /// <summary>
        /// Reads a sample of the file from the server. On failure lastFileRead is set to null, and
        /// the grid, delimiter and format keep their previous values.
        /// </summary>
        private void LoadFromServer()
        {
            this.lastFileRead = API.ReadFile(this.txtFilename, 100);
            this.lastFileRead.Execute();
            if (this.lastFileRead.success)
            {
                this.LoadFile(this.lastFileRead.content);
                // The delimiter is the most frequent of comma, tab, semicolon, character code 1
                // and pipe in the sample, with commas holding the best count so far. Ties keep the
                // earlier candidate: with 12 commas and 12 tabs the choice stays "COMMA". A sample
                // containing none of them also gives "COMMA".
                int commas = CountChar(this.lastFileRead.content, ',');
                delimiter = "COMMA";

                int tabs = CountChar(this.lastFileRead.content, '\t');
                if (tabs > commas)
                {
                    delimiter = "TAB";
                    commas = tabs;
                }

                int semis = CountChar(this.lastFileRead.content, ';');
                if (semis > commas)
                {
                    delimiter = "SEMI-COLON";
                    commas = semis;
                }

                int hStart = CountChar(this.lastFileRead.content, (char)1);
                if (hStart > commas)
                {
                    delimiter = "HSTART";
                    commas = hStart;
                }

                int pipes = CountChar(this.lastFileRead.content, '|');
                if (pipes > commas)
                {
                    delimiter = "PIPE";
                    commas = pipes;
                }

                switch (delimiter) {
                    case "TAB":
                        this.delimiChar = '\t';
                        break;

                    case "COMMA":
                        this.delimiChar = ',';
                        break;

                    case "PIPE":
                        this.delimiChar = '|';
                        break;

                    case "SEMI-COLON":
                        this.delimiChar = ';';
                        break;

                    case "HSTART":
                        this.delimiChar = (char)1;
                        break;
                }

                // delimiChar has to be set before ProcessFile runs, because Split uses it to cut
                // the header line.
                ProcessFile();

                // An encoding name containing "unicode" selects the second import format; any
                // other name selects the first.
                if (this.lastFileRead.encoding.Contains("unicode"))
                {
                    this.fileFormat = SystemMetadata.ImportFileFormats[1];
                }
                else
                {
                    this.fileFormat = SystemMetadata.ImportFileFormats[0];
                }

            }
            else
            {
                this.lastFileRead = null;
            }
        }

        private int CountChar(string s, char c)
        {
            int result = 0;
            if (s != null)
            {
                foreach (Char cc in s)
                {
                    if (cc.Equals(c))
                    {
                        result++;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Splits on delimiChar outside double quotes and drops the quote characters themselves.
        /// For example, with ',' the text a,"b,c",d gives the three fields "a", "b,c" and "d". Null
        /// or empty input, and text with no delimiter, come back as a one-element array holding the
        /// input. The first pass counts the fields so the array is sized exactly.
        /// </summary>
        private string[] Split(string s)
        {
            if ((s == null) || (s == "")) {
                string[] resio = new string[1];
                resio[0] = s;
                return resio;
            }

            int fields = 1;
            bool inquote = false;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '"')
                {
                    inquote = !inquote;
                }
                else
                {
                    if (inquote == false)
                    {
                        if (s[i] == delimiChar)
                        {
                            fields++;
                        }
                    }
                }
            }

            if (fields == 1)
            {
                string[] resio = new string[1];
                resio[0] = s;
                return resio;
            }
            string[] res = new string[fields];
            int idx = 0;
            string building = "";
            inquote = false;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '"')
                {
                    inquote = !inquote;
                }
                else
                {
                    if (inquote == false)
                    {
                        if (s[i] == delimiChar)
                        {
                            res[idx] = building;
                            building = "";
                            idx++;
                        }
                        else
                        {
                            building += s[i];
                        }
                    }
                    else
                    {
                        building += s[i];
                    }
                }
            }

            // When the text ends with a delimiter, the last slot is left null.
            if (building != "")
            {
                res[idx] = building;
            }

            return res;
        }

        /// <summary>
        /// Cuts the sample into lines at CR or LF outside double quotes, keeping the quote
        /// characters in the text. A run of line breaks ends one line and the rest are skipped, so
        /// "a\r\n\r\nb\n" gives "a" and "b" and blank lines never appear. Text after the final line
        /// break is not stored, and at most 1000 lines are kept.
        /// </summary>
        private void LoadFile(string chars)
        {
            this.linesRead = 0;
            this.lines = new string[1000];
            try
            {
                int maxread = chars.Length;
                string building = "";
                bool addedSep = false;
                bool inquote = false;
                for (int i = 0; i < maxread; i++)
                {
                    if (chars[i] == '"')
                    {
                        inquote = !inquote;
                        building += chars[i];
                    }
                    else
                    {
                        // A line that grows past 32768 characters stops the read; the message is
                        // shown, and the lines gathered so far stay in lines.
                        if (building.Length > 32768)
                        {
                            throw new Exception("line too long");
                        }
                        if (inquote == false)
                        {
                            if ((chars[i] == '\r') || (chars[i] == '\n'))
                            {
                                if (addedSep == true)
                                    continue;
                                this.lines[this.linesRead] = building;
                                building = "";
                                this.linesRead++;
                                addedSep = true;
                                if (this.linesRead == 1000)
                                    break;
                                continue;
                            }
                        }
                        building += chars[i];
                        addedSep = false;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageDialog.Show("", ex.Message);
            }
        }
        private void ProcessFile()
        {

            Stream s = null;
            try
            {
                // With no filename or no lines, no grid is built and vm keeps its earlier value.
                if (this.txtFilename == "") return;

                if (this.linesRead == 0)
                {
                    return;
                }


                string headers = this.lines[0];
                // The first line alone sets the column count; later lines are not used here.
                string[] hds = Split(headers);
         
                if ((hds == null) || (hds.Length == 0))
                {
                    return;
                }
                int fields = hds.Length;


                this.vm = new AutoGuessDefinition();
                this.vm.GridItems = new System.Collections.Generic.List<GridItem>();
                this.vm.GridItems.Clear();

                try
                {
                    for (int row = 0; row < fields; row++)
                    {
                        GridItem gi = new GridItem();
                        if (this.hasHeaders)
                        {
                            // Each header is turned into a valid object name, with "fld-" plus the
                            // column index as the fallback, and one-character names get a trailing
                            // underscore, so "x" becomes "x_".
                            gi.Name = hds[row].MakeValidObjectName("fld-" + row).Trim();
                            gi.Name = gi.Name.Length == 1 ? gi.Name + "_" : gi.Name;
                        }
                        else
                        {
                            // Without headers, columns are named by position: Field0, Field1 and
                            // so on.
                            gi.Name = "Field" + row;
                        }

                        this.vm.GridItems.Add(gi);
                    }
                }
                catch
                {
                    // Any failure while building the rows leaves an empty grid rather than a
                    // partial one.
                    this.vm.GridItems.Clear();
                }

                // Renames duplicates by appending "__1" and repeats until a full pass finds none.
                // For example, three columns named "x" become "x", "x__1" and "x__1" in the first
                // pass, and then the third becomes "x__1__1".
                bool fixedd = true;
                while (fixedd)
                {
                    fixedd = false;
                    for (int i = 0; i < this.vm.GridItems.Count - 1; i++)
                    {
                        for (int j = i + 1; j < this.vm.GridItems.Count; j++)
                        {
                            if (this.vm.GridItems[j].Name == this.vm.GridItems[i].Name)
                            {
                                this.vm.GridItems[j].Name += "__1";
                                fixedd = true;
                            }
                        }
                    }
                }

            }
            catch (Exception)
            {
                if (s != null)
                {
                    s.Close();
                }
            }
        }

        /// <summary>
        /// Rewrites the entry's script JSON with the guessed delimiter, format and header flag, the
        /// column names in "loading" and the "name|definition" pairs in "definition", then stores
        /// both the text and the parsed document. It needs vm from a prior analysis, and any
        /// exception leaves the entry unchanged.
        /// </summary>
        internal void ApplyGuess(ScriptRunnerControl.ScriptEntry entry)
        {
            try
            {
                BsonDocument obj = BMongoTools.Serialize(entry.originalScript);
                obj["delimiter"] = delimiter;
                obj["fileFormat"] = fileFormat;
                obj["skipFirstLine"] = hasHeaders;

                BsonArray loading = new BsonArray();
                BsonArray d = new BsonArray();
                foreach (var item in this.vm.GridItems)
                {
                    loading.Add(item.Name);
                    // The type description is upper-cased before the reverse lookup that turns it
                    // into a definition string.
                    d.Add(item.Name + "|" + SystemMetadata.fieldDataFormats.GetDefinitionFromDescription((item.Type.ToUpper())));
                }
                obj["loading"] = loading;
                obj["definition"] = d;
                entry.originalScript = obj.ToString();
                entry.bson = obj;
            }
            catch
            {
            }
        }

        public class AutoGuessDefinition
        {
            public List<GridItem> GridItems;
        }

        /// <summary>
        /// One guessed column: Type holds a format description or "SKIP", Length is filled only for
        /// continuous strings, and format holds an optional date pattern.
        /// </summary>
        public class GridItem
        {
            public string Name;
            public string Type = "SKIP";
            public string Length;
            internal string format;
        }


    }
}
