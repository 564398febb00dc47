// Stand-in for Microsoft.Vbe.Interop, the COM object model of the VBA editor (VBE), which is not
// on the package feed. It is an in-memory VBE: projects hold components, each component holds a
// code module whose text is kept as lines, so editing lines really changes the module's code.
// Only the members the program calls are here. Component types are ints, as the program reads
// them; collections are enumerable, VBProjects with a 1-based Item and VBComponents with an Item by
// name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Vbe.Interop
{
    public enum vbext_ComponentType
    {
        vbext_ct_MSForm = 3,
        vbext_ct_Document = 100
    }

    public class VBE
    {
        public VBProjects VBProjects { get; } = new VBProjects();

        public Microsoft.Office.Core.CommandBars CommandBars { get; } = new Microsoft.Office.Core.CommandBars();
    }

    public class VBProjects : IEnumerable
    {
        private readonly List<VBProject> items = new List<VBProject>();

        public int Count
        {
            get { return this.items.Count; }
        }

        /// <summary>1-based.</summary>
        public VBProject Item(int index)
        {
            return this.items[index - 1];
        }

        /// <summary>Opens a project in this VBE (what opening its document does in Office).</summary>
        public VBProject Add(VBProject project)
        {
            this.items.Add(project);
            return project;
        }

        public IEnumerator GetEnumerator()
        {
            return this.items.GetEnumerator();
        }
    }

    public class VBProject
    {
        public VBProject(string name, string fileName)
        {
            this.Name = name;
            this.FileName = fileName;
        }

        public string Name { get; set; }

        /// <summary>Full path of the document that holds the project.</summary>
        public string FileName { get; }

        public VBComponents VBComponents { get; } = new VBComponents();
    }

    public class VBComponents : IEnumerable
    {
        private readonly List<VBComponent> items = new List<VBComponent>();

        public int Count
        {
            get { return this.items.Count; }
        }

        /// <summary>By name, ignoring case; throws when no component has that name.</summary>
        public VBComponent Item(string name)
        {
            VBComponent component = this.Find(name);
            if (component == null)
            {
                throw new IndexOutOfRangeException("Subscript out of range");
            }
            return component;
        }

        /// <summary>
        /// Adds an empty component of the given vbext_ComponentType under a fresh name
        /// (Module1, Class1, UserForm1, Designer1; Sheet1 for a document, which in Office
        /// comes from the host adding a sheet).
        /// </summary>
        public VBComponent Add(int type)
        {
            return this.AddNamed(this.FreshName(BaseName(type), 1), type);
        }

        /// <summary>Document components cannot be removed, as in the VBE.</summary>
        public void Remove(VBComponent component)
        {
            if (component.Type == (int)vbext_ComponentType.vbext_ct_Document)
            {
                throw new InvalidOperationException("Invalid procedure call or argument");
            }
            this.items.Remove(component);
        }

        /// <summary>
        /// Imports a .bas (standard module), .cls (class module) or .frm (form) file written by
        /// Export: the name comes from its Attribute VB_Name line, the code is the text after
        /// the header. A taken name gets a number appended, as the VBE does.
        /// </summary>
        public VBComponent Import(string fileName)
        {
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            int type = extension == ".cls" ? 2 : extension == ".frm" ? 3 : 1;
            string[] lines = File.ReadAllText(fileName, Encoding.Default).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int count = lines.Length;
            if (count > 0 && lines[count - 1].Length == 0)
            {
                count--;
            }
            string name = null;
            int start = 0;
            int depth = 0;
            for (; start < count; start++)
            {
                string line = lines[start].Trim();
                if (depth > 0)
                {
                    if (line.StartsWith("Begin ", StringComparison.OrdinalIgnoreCase) || line.Equals("Begin", StringComparison.OrdinalIgnoreCase))
                    {
                        depth++;
                    }
                    else if (line.Equals("End", StringComparison.OrdinalIgnoreCase))
                    {
                        depth--;
                    }
                }
                else if (line.StartsWith("VERSION ", StringComparison.OrdinalIgnoreCase))
                {
                }
                else if (line.StartsWith("Begin ", StringComparison.OrdinalIgnoreCase) || line.Equals("Begin", StringComparison.OrdinalIgnoreCase))
                {
                    depth++;
                }
                else if (line.StartsWith("Attribute VB_", StringComparison.OrdinalIgnoreCase))
                {
                    if (line.StartsWith("Attribute VB_Name", StringComparison.OrdinalIgnoreCase))
                    {
                        name = line.Substring(line.IndexOf('=') + 1).Trim().Trim('"');
                    }
                }
                else
                {
                    break;
                }
            }
            VBComponent component = this.AddNamed(string.IsNullOrEmpty(name) ? this.FreshName(BaseName(type), 1) : this.Find(name) == null ? name : this.FreshName(name, 1), type);
            component.CodeModule.SetLines(new List<string>(lines).GetRange(start, count - start));
            return component;
        }

        public IEnumerator GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        internal VBComponent Find(string name)
        {
            return this.items.Find(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private VBComponent AddNamed(string name, int type)
        {
            VBComponent component = new VBComponent(this, name, type);
            this.items.Add(component);
            return component;
        }

        private string FreshName(string baseName, int first)
        {
            int n = first;
            while (this.Find(baseName + n) != null)
            {
                n++;
            }
            return baseName + n;
        }

        private static string BaseName(int type)
        {
            switch (type)
            {
                case 2:
                    return "Class";
                case 3:
                    return "UserForm";
                case 11:
                    return "Designer";
                case 100:
                    return "Sheet";
                default:
                    return "Module";
            }
        }
    }

    public class VBComponent
    {
        private readonly VBComponents collection;
        private string name;

        internal VBComponent(VBComponents collection, string name, int type)
        {
            this.collection = collection;
            this.name = name;
            this.Type = type;
            this.CodeModule = new CodeModule();
        }

        /// <summary>Setting a name another component of the project has (ignoring case) throws.</summary>
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                VBComponent other = this.collection.Find(value);
                if (other != null && other != this)
                {
                    throw new ArgumentException("Name conflicts with existing module, project, or object library");
                }
                this.name = value;
            }
        }

        /// <summary>A vbext_ComponentType value.</summary>
        public int Type { get; }

        public CodeModule CodeModule { get; }

        /// <summary>
        /// Writes the component to a file as the VBE does: its header (Attribute VB_Name and, for
        /// classes, documents and forms, the VERSION block and attributes) followed by the code.
        /// </summary>
        public void Export(string fileName)
        {
            StringBuilder text = new StringBuilder();
            if (this.Type == 3)
            {
                text.Append("VERSION 5.00\r\n");
                text.Append("Begin {C62A69F0-16DC-11CE-9E98-00AA00574A4F} " + this.name + "\r\n");
                text.Append("   Caption         =   \"" + this.name + "\"\r\n");
                text.Append("End\r\n");
            }
            else if (this.Type == 2 || this.Type == 100)
            {
                text.Append("VERSION 1.0 CLASS\r\n");
                text.Append("BEGIN\r\n");
                text.Append("  MultiUse = -1  'True\r\n");
                text.Append("END\r\n");
            }
            text.Append("Attribute VB_Name = \"" + this.name + "\"\r\n");
            if (this.Type == 2 || this.Type == 3 || this.Type == 100)
            {
                text.Append("Attribute VB_GlobalNameSpace = False\r\n");
                text.Append("Attribute VB_Creatable = False\r\n");
                text.Append("Attribute VB_PredeclaredId = " + (this.Type == 2 ? "False" : "True") + "\r\n");
                text.Append("Attribute VB_Exposed = " + (this.Type == 100 ? "True" : "False") + "\r\n");
            }
            int count = this.CodeModule.CountOfLines;
            if (count > 0)
            {
                text.Append(this.CodeModule.Lines[1, count] + "\r\n");
            }
            // The system code page, without a byte order mark, as the VBE writes.
            File.WriteAllBytes(fileName, Encoding.Default.GetBytes(text.ToString()));
        }
    }

    public class CodeModule
    {
        private List<string> lines = new List<string>();

        internal CodeModule()
        {
            this.Lines = new LineReader(this);
        }

        public int CountOfLines
        {
            get { return this.lines.Count; }
        }

        /// <summary>Lines[startLine, count]: the lines from startLine (1-based) joined with "\r\n".</summary>
        public LineReader Lines { get; }

        public CodePane CodePane { get; } = new CodePane();

        /// <summary>
        /// Inserts the text, split at its line breaks, before line; past the end it is appended.
        /// </summary>
        public void InsertLines(int line, string code)
        {
            if (line < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(line));
            }
            string[] added = code.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            this.lines.InsertRange(Math.Min(line - 1, this.lines.Count), added);
        }

        public void DeleteLines(int startLine, int count)
        {
            if (startLine < 1 || count < 0 || startLine - 1 + count > this.lines.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(startLine));
            }
            this.lines.RemoveRange(startLine - 1, count);
        }

        internal void SetLines(List<string> code)
        {
            this.lines = code;
        }

        public class LineReader
        {
            private readonly CodeModule module;

            internal LineReader(CodeModule module)
            {
                this.module = module;
            }

            /// <summary>A count past the end stops at the last line.</summary>
            public string this[int startLine, int count]
            {
                get
                {
                    List<string> lines = this.module.lines;
                    if (startLine < 1 || count < 0 || startLine > lines.Count + 1)
                    {
                        throw new ArgumentOutOfRangeException(nameof(startLine));
                    }
                    return string.Join("\r\n", lines.GetRange(startLine - 1, Math.Min(count, lines.Count - startLine + 1)));
                }
            }
        }
    }

    /// <summary>The code window of a module: its selection and first visible line.</summary>
    public class CodePane
    {
        private int startLine = 1;
        private int startColumn = 1;
        private int endLine = 1;
        private int endColumn = 1;

        public int TopLine { get; set; } = 1;

        public void GetSelection(out int startLine, out int startColumn, out int endLine, out int endColumn)
        {
            startLine = this.startLine;
            startColumn = this.startColumn;
            endLine = this.endLine;
            endColumn = this.endColumn;
        }

        public void SetSelection(int startLine, int startColumn, int endLine, int endColumn)
        {
            this.startLine = startLine;
            this.startColumn = startColumn;
            this.endLine = endLine;
            this.endColumn = endColumn;
        }
    }
}
