/*
 * Builds one HTML table as a string in memory by writing its tags through an HtmlTextWriter
 * wrapped around a StringWriter. The calls must come in a fixed order. SetTableName opens the
 * table, its thead and a header row. AddTableHeader writes the header cells and records the names
 * that body cells may use. RenderTableHeader closes the header. Each row is then built from an
 * optional SetRowID, one or more AddTableText calls and RenderTableBodyLine. Render closes the
 * table and copies the text into Html. Query values given to SetTableName can suppress all table
 * and header markup, so that only body rows are produced, and they can also pick how rows are
 * coloured.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Web.UI;
using System.Drawing;

namespace PriviTro
{
    public class HtmlBuilder : IDisposable
    {
        /// <summary>
        /// Tag nesting is tracked by RenderBeginTag/RenderEndTag on this writer, so every begin
        /// must be matched by exactly one end across the whole call sequence.
        /// </summary>
        private readonly HtmlTextWriter HtmlWriter;
        /// <summary>
        /// Flipped on every accepted cell, not once per row, but only a row's first cell reads it.
        /// With two cells per row, every row therefore gets the Odd class. With three cells per
        /// row, the rows alternate.
        /// </summary>
        private bool OddRow;
        /// <summary>
        /// The header counter is pre-incremented, so the class suffixes start at 1.
        /// TableBodyAddCounter counts the accepted cells in the current row, and 0 means the next
        /// accepted cell opens a new tr.
        /// </summary>
        private short TableHeaderAddCounter, TableBodyAddCounter;
        /// <summary>
        /// Stays empty until Render copies the writer's text into it.
        /// </summary>
        public string Html = string.Empty;

        /// <summary>
        /// Holds both header texts and non-empty header IDs, and a body cell is accepted if its
        /// Header argument matches either one.
        /// </summary>
        private readonly List<string> TableHeaders = new List<string>();
        private readonly StringWriter StringWriter = new StringWriter();
        private string TableName = string.Empty;
        private string RowID = string.Empty;
        /// <summary>
        /// Once a query turns this off, no call sets it back, so later tables on the same instance
        /// also skip their table and header markup.
        /// </summary>
        private bool WriteTableHeader = true;
        /// <summary>
        /// Once either layout query value turns this off, it stays off for the instance.
        /// </summary>
        private bool ColorLeftOnly = true;


        public HtmlBuilder()
        {
            this.HtmlWriter = new HtmlTextWriter(this.StringWriter);
        }

        public void SetTableName(string Name)
        {
            // A ref argument needs a variable, so the null goes through a local.
            Dictionary<string, string> NullQuery = null;
            this.SetTableName(Name, ref NullQuery);
        }

        public void SetTableName(string Name, ref Dictionary<string, string> Query)
        {
            if (Query != null)
            {
                // Any key that starts with the table name plus "/Body", compared without case,
                // switches the output to body rows only.
                foreach (KeyValuePair<string, string> KeyValue in Query)
                    if (KeyValue.Key.StartsWith(Name + "/Body", StringComparison.OrdinalIgnoreCase)) this.WriteTableHeader = false;

                string Value;
                // A missing key leaves the default unchanged. A present key with any value other
                // than "ColorLeftOnly" switches to colouring the whole row.
                if (Query.TryGetValue("QueueListColorLayout", out Value) && !Value.Equals("ColorLeftOnly", StringComparison.OrdinalIgnoreCase))
                    this.ColorLeftOnly = false;
                if (Query.TryGetValue("MemberListColorLayout", out Value) && !Value.Equals("ColorLeftOnly", StringComparison.OrdinalIgnoreCase))
                    this.ColorLeftOnly = false;
            }

            if (this.WriteTableHeader)
            {
                // AddAttribute applies only to the next RenderBeginTag, so each tag gets its own
                // class attribute.
                this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "List");
                this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Id, Name);
                this.HtmlWriter.RenderBeginTag(HtmlTextWriterTag.Table);
                this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "List");
                this.HtmlWriter.RenderBeginTag(HtmlTextWriterTag.Thead);
                this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "List");
                this.HtmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
                // table, thead and tr are left open here. RenderTableHeader closes the last two,
                // and Render closes the table.
                this.HtmlWriter.WriteLine();
            }

            this.TableName = Name;
        }


        public void AddTableHeader(string Header)
        { this.AddTableHeader(string.Empty, Header, 0); }
        public void AddTableHeader(string ID, string Header)
        { this.AddTableHeader(ID, Header, 0); }
        public void AddTableHeader(string Header, int Width)
        { this.AddTableHeader(string.Empty, Header, Width); }

        public void AddTableHeader(string ID, string Header, int Width)
        {
            // The header is recorded before the suppression check, so body cells still pass the
            // Contains check when no header markup is written.
            this.TableHeaders.Add(Header);
            if (ID != string.Empty) this.TableHeaders.Add(ID);
            if (!this.WriteTableHeader) return;

            // For a table named "Queues", the header cells get the classes "List Queues1", "List
            // Queues2" and so on.
            this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "List " + this.TableName + ++this.TableHeaderAddCounter);
            // A width of 0 means no colspan attribute is written.
            if (Width != 0) this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Colspan, Width.ToString());

            this.HtmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
            this.HtmlWriter.WriteEncodedText(Header);
            this.HtmlWriter.RenderEndTag();
            this.HtmlWriter.WriteLine();
        }


        public void RenderTableHeader()
        {
            if (!this.WriteTableHeader) return;

            // Ends the header tr and then the thead. No tbody is opened, so the body rows follow
            // directly inside the table.
            this.HtmlWriter.RenderEndTag();
            this.HtmlWriter.RenderEndTag();
            this.HtmlWriter.WriteLine();
        }


        public void SetRowID(string ID)
        { this.RowID = ID; }


        public void AddTableText(string Header, string StyleSheetLeft, string Text)
        { this.AddTableText(Header, StyleSheetLeft, string.Empty, Text, string.Empty, string.Empty, 0); }

        public void AddTableText(string Header, string StyleSheetLeft, string StyleSheetCell, string Text)
        { this.AddTableText(Header, StyleSheetLeft, StyleSheetCell, Text, string.Empty, string.Empty, 0); }

        public void AddTableText(string Header, string StyleSheetLeft, string StyleSheetCell, string Text, string Suffix)
        { this.AddTableText(Header, StyleSheetLeft, StyleSheetCell, Text, Suffix, string.Empty, 0); }

        public void AddTableText(string Header, string StyleSheetLeft, string StyleSheetCell, string Text, string Suffix, string Title)
        { this.AddTableText(Header, StyleSheetLeft, StyleSheetCell, Text, Suffix, Title, 0); }

        public void AddTableText(string Header, string StyleSheetLeft, string Text, int SkipColumns)
        { this.AddTableText(Header, StyleSheetLeft, string.Empty, Text, string.Empty, string.Empty, SkipColumns); }

        public void AddTableText(string Header, string StyleSheetLeft, string StyleSheetCell, string Text, string Suffix, string Title, int SkipColumns)
        {
            // The text goes out as markup: HtmlParser builds the cells' links and buttons into it.
            // A header that was never registered drops the cell silently. The row is still opened
            // by the next accepted cell, so callers can leave out columns without breaking the
            // markup.
            if (!this.TableHeaders.Contains(Header)) return;

            this.OddRow = !this.OddRow;
            string RowType = this.OddRow ? "ColorSetTableRowOdd" : "ColorSetTableRowEven";
            if (this.TableBodyAddCounter == 0)
            {
                // In colour-left mode the row takes an odd/even class. Otherwise the first cell's
                // StyleSheetLeft becomes the row class, and later cells' values are ignored for
                // the row.
                if (this.ColorLeftOnly)
                    this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "List " + RowType);
                else
                    this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "List " + StyleSheetLeft);

                if (this.RowID != string.Empty)
                    this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Id, this.RowID);

                this.HtmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
            }

            if (StyleSheetCell != string.Empty)
                this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "List " + StyleSheetCell);
            else
                this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "List");

            // Full height with no padding lets the nested table below fill the first cell.
            if (this.TableBodyAddCounter == 0 && this.ColorLeftOnly)
            {
                this.HtmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Height, "100%");
                this.HtmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Padding, "0");
            }

            // SkipColumns becomes the cell's colspan, so a value of 2 makes the cell span two
            // columns.
            if (SkipColumns != 0)
                this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Colspan, SkipColumns.ToString());
            if (Title != string.Empty)
                this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Title, Title);

            this.HtmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);

            // The first cell of a row in colour-left mode holds a one-row nested table: a 6-wide
            // strip coloured by StyleSheetLeft, then a cell with the text. If StyleSheetLeft is
            // empty, the text is written plainly.
            if (this.TableBodyAddCounter == 0 && this.ColorLeftOnly && StyleSheetLeft != string.Empty)
            {
                this.HtmlWriter.WriteLine();

                this.HtmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Height, "100%");
                this.HtmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Width, "100%");
                this.HtmlWriter.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "0");
                this.HtmlWriter.AddStyleAttribute(HtmlTextWriterStyle.BorderCollapse, "collapse");

                this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "List");
                this.HtmlWriter.RenderBeginTag(HtmlTextWriterTag.Table);
                this.HtmlWriter.RenderBeginTag(HtmlTextWriterTag.Tr);

                this.HtmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Height, "100%");
                this.HtmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Width, "6");
                this.HtmlWriter.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "0");
                // "Warning" and "Error" get a fixed bgcolor on a plain "List" class, while any
                // other name is used as a CSS class.
                if (StyleSheetLeft != "Warning" && StyleSheetLeft != "Error")
                    this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "List " + StyleSheetLeft);
                else if (StyleSheetLeft == "Warning")
                {
                    this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "List");
                    this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Bgcolor, "#E7EE62");
                }
                else if (StyleSheetLeft == "Error")
                {
                    this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "List");
                    this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Bgcolor, "#F75959");
                }
                this.HtmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
                this.HtmlWriter.RenderEndTag();

                this.HtmlWriter.AddStyleAttribute(HtmlTextWriterStyle.Height, "100%");
                this.HtmlWriter.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "0");
                this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "List");
                // The title is set on the inner text cell as well as on the outer cell.
                if (Title != string.Empty)
                    this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Title, Title);
                this.HtmlWriter.RenderBeginTag(HtmlTextWriterTag.Td);
                this.HtmlWriter.Write(Text);
                this.HtmlWriter.RenderEndTag();

                // These close the inner tr and the inner table. The outer td is closed after the
                // suffix.
                this.HtmlWriter.RenderEndTag();
                this.HtmlWriter.RenderEndTag();
            }
            else
            {
                this.HtmlWriter.Write(Text);
            }

            // The suffix goes on a new line inside the same cell and, unlike Text, is
            // HTML-encoded.
            if (Suffix != string.Empty)
            {
                this.HtmlWriter.WriteBreak();
                this.HtmlWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ListSuffix");
                this.HtmlWriter.RenderBeginTag(HtmlTextWriterTag.Font);
                this.HtmlWriter.WriteEncodedText(Suffix);
                this.HtmlWriter.RenderEndTag();
            }

            this.HtmlWriter.RenderEndTag();
            this.HtmlWriter.WriteLine();
            // A non-zero count stops the following cells from opening another tr until
            // RenderTableBodyLine resets it.
            this.TableBodyAddCounter++;
        }


        public void RenderTableBodyLine()
        {
            // Ends the tr opened by the row's first accepted cell, so at least one cell must have
            // been accepted first. Otherwise this end tag closes the enclosing open tag instead.
            this.HtmlWriter.RenderEndTag();
            this.HtmlWriter.WriteLine();
            this.TableBodyAddCounter = 0;
            this.RowID = string.Empty;
        }


        public void Render()
        {
            // In body-only mode no table was opened, so there is nothing to close.
            if (this.WriteTableHeader) this.HtmlWriter.RenderEndTag();
            // Takes everything written so far, so this must follow the last row.
            this.Html = this.StringWriter.ToString();
        }


        public void Dispose()
        {
            // Html is an ordinary string and can still be used after the writers are disposed.
            if (this.HtmlWriter != null) this.HtmlWriter.Dispose();
            if (this.StringWriter != null) this.StringWriter.Dispose();
        }
    }
}
