using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json;
using soldador;
using Xunit;

// VbaModuleManager on the in-memory VBE stand-in, with a temporary folder for exports.
public class ModuleTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance, so tests running in parallel never share export files;
    /// Dispose removes it with everything inside.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "moduletests-" + Guid.NewGuid().ToString("N"));
    private readonly VBE vbe = new VBE();
    private readonly VbaModuleManager manager;

    public ModuleTests()
    {
        Directory.CreateDirectory(this.root);
        this.manager = new VbaModuleManager(this.vbe);
    }

    public void Dispose()
    {
        Directory.Delete(this.root, true);
    }

    /// <summary>
    /// Builds one component of each type the manager handles: 100 (document), 1 (standard module),
    /// 2 (class) and 3 (form), plus 11. Components left unnamed keep their default names, Sheet1
    /// and Designer1, which the listing test expects.
    /// </summary>
    private VBProject OpenBook(string folder, string file)
    {
        VBProject project = this.vbe.VBProjects.Add(new VBProject("VBAProject", Path.Combine(this.root, folder, file)));
        VBComponent sheet = project.VBComponents.Add(100);
        sheet.CodeModule.InsertLines(1, "Private Sub Worksheet_Activate()\r\nEnd Sub");
        VBComponent utils = project.VBComponents.Add(1);
        utils.Name = "Utils";
        utils.CodeModule.InsertLines(1, "Option Explicit\r\nSub A()\r\n    Debug.Print 1\r\nEnd Sub");
        VBComponent counter = project.VBComponents.Add(2);
        counter.Name = "Counter";
        counter.CodeModule.InsertLines(1, "Public Value As Long");
        VBComponent dialog = project.VBComponents.Add(3);
        dialog.Name = "Dialog";
        dialog.CodeModule.InsertLines(1, "Private Sub UserForm_Click()\r\nEnd Sub");
        // This component has no code and is listed but never exported: the export manifest holds
        // four entries, not five.
        project.VBComponents.Add(11);
        return project;
    }

    private static string Code(VBProject project, string name)
    {
        CodeModule module = project.VBComponents.Item(name).CodeModule;
        return module.Lines[1, module.CountOfLines];
    }

    private static ExportManifest ReadManifest(string folder)
    {
        return JsonConvert.DeserializeObject<ExportManifest>(File.ReadAllText(Path.Combine(folder, "export_list.json")));
    }

    [Fact]
    public void FindsProjectByDocumentPathAmongOpenProjects()
    {
        this.vbe.VBProjects.Add(new VBProject("Unsaved", ""));
        this.OpenBook("a", "Book1.xlsm");
        VBProject report = this.OpenBook("b", "Report.xlsm");

        // The path is matched without regard to case, and the unsaved project with an empty path
        // is passed over.
        Assert.Same(report, this.manager.FindProjectByPath(Path.Combine(this.root, "b", "REPORT.xlsm")));
    }

    [Fact]
    public void ListsModulesReadsCodeAndChecksExistence()
    {
        VBProject project = this.OpenBook("a", "Book1.xlsm");

        var modules = this.manager.GetAllModules(project);
        Assert.Equal(new[] { "Sheet1", "Utils", "Counter", "Dialog", "Designer1" }, modules.Select(m => m.Name));
        Assert.Equal(VbaModuleType.Document, modules[0].Type);
        Assert.Equal(VbaModuleType.UserForm, modules[3].Type);
        // Utils was given four lines, so CodeLines is 4.
        Assert.Equal(4, modules[1].CodeLines);
        Assert.Equal("Option Explicit\r\nSub A()\r\n    Debug.Print 1\r\nEnd Sub", this.manager.GetModuleCode(project, "Utils"));
        Assert.Null(this.manager.GetModuleCode(project, "Missing"));
        Assert.True(this.manager.ModuleExists(project, "Counter"));
        // ModuleExists compares names with case, while VBComponents.Item in the rename test finds
        // "tools" in any case.
        Assert.False(this.manager.ModuleExists(project, "counter"));
    }

    [Fact]
    public void RenamesAndDeletesModules()
    {
        VBProject project = this.OpenBook("a", "Book1.xlsm");

        // A successful rename reports a message but no error; the refused cases below reverse
        // that.
        VbaOperationResult renamed = this.manager.RenameModule(project, "Utils", "Tools");
        Assert.True(renamed.Success);
        Assert.Null(renamed.Error);
        Assert.False(string.IsNullOrEmpty(renamed.Message));
        Assert.Equal("Tools", project.VBComponents.Item("tools").Name);

        VbaOperationResult deleted = this.manager.DeleteModule(project, "Tools");
        Assert.True(deleted.Success);
        Assert.False(this.manager.ModuleExists(project, "Tools"));
        // The five components of OpenBook minus the deleted one.
        Assert.Equal(4, project.VBComponents.Count);
    }

    /// <summary>
    /// Only an invalid new name yields a suggestion, carried in Message. A name already taken or a
    /// missing source yields none. Utils must survive every case.
    /// </summary>
    [Theory]
    [InlineData("Utils", "1Tools", "M1Tools")]
    [InlineData("Utils", "Counter", null)]
    [InlineData("Missing", "Tools", null)]
    public void RenameIsRefusedWithTheResultsMessage(string oldName, string newName, string suggestion)
    {
        VBProject project = this.OpenBook("a", "Book1.xlsm");

        VbaOperationResult result = this.manager.RenameModule(project, oldName, newName);
        Assert.False(result.Success);
        Assert.False(string.IsNullOrEmpty(result.Error));
        Assert.Equal(suggestion, result.Message);
        Assert.True(this.manager.ModuleExists(project, "Utils"));
    }

    [Theory]
    [InlineData("Sheet1")]
    [InlineData("Missing")]
    public void DeleteIsRefusedForDocumentOrMissingModule(string name)
    {
        VBProject project = this.OpenBook("a", "Book1.xlsm");

        VbaOperationResult result = this.manager.DeleteModule(project, name);
        Assert.False(result.Success);
        Assert.False(string.IsNullOrEmpty(result.Error));
        // Document modules and missing names are refused before anything is removed, so the count
        // stays 5.
        Assert.Equal(5, project.VBComponents.Count);
    }

    [Fact]
    public void ExportsProjectIntoKindFoldersWithManifest()
    {
        VBProject project = this.OpenBook("a", "Book1.xlsm");
        string folder = Path.Combine(this.root, "export");
        // A one-second margin on the lower bound tolerates a manifest time that is rounded down.
        DateTime before = DateTime.UtcNow.AddSeconds(-1);

        Assert.True(this.manager.ExportProject(project, folder));

        ExportManifest manifest = ReadManifest(folder);
        Assert.Equal(project.FileName, manifest.HostFile);
        Assert.Equal("Excel", manifest.HostType);
        Assert.InRange(manifest.ExportTime.ToUniversalTime(), before, DateTime.UtcNow);
        // Each kind goes to its own folder. The entries are sorted so the check does not depend on
        // dictionary order.
        Assert.Equal(
            new[] { "Counter:Class:classes/Counter.cls", "Dialog:Form:forms/Dialog.frm", "Sheet1:Document:documents/Sheet1.cls", "Utils:Module:modules/Utils.bas" },
            manifest.Modules.Values.Select(m => m.Name + ":" + m.Type + ":" + m.File).OrderBy(s => s));
        foreach (ModuleInfo module in manifest.Modules.Values)
        {
            Assert.True(File.Exists(Path.Combine(folder, module.File)), module.File);
        }
        Assert.Contains("Debug.Print 1", File.ReadAllText(Path.Combine(folder, "modules", "Utils.bas")));
        // The archiving flag must be cleared once export ends. It is checked again after a refused
        // export.
        Assert.False(ProjectWatcher.IsArchiving);
    }

    [Fact]
    public void ImportsProjectFromManifest()
    {
        string folder = Path.Combine(this.root, "export");
        Assert.True(this.manager.ExportProject(this.OpenBook("a", "Book1.xlsm"), folder));
        // This file is written after the export and so is absent from the manifest. Import must
        // still load it and then record it.
        File.WriteAllText(Path.Combine(folder, "modules", "Extra.bas"), "Attribute VB_Name = \"Extra\"\r\nSub E()\r\nEnd Sub\r\n");
        VBProject target = this.vbe.VBProjects.Add(new VBProject("VBAProject", Path.Combine(this.root, "b", "Book2.xlsm")));
        target.VBComponents.Add(100);
        VBComponent utils = target.VBComponents.Add(1);
        utils.Name = "Utils";
        // An existing Utils with other code must be replaced, not duplicated. That gives five
        // components: Sheet1, Utils, Counter, Dialog and Extra.
        utils.CodeModule.InsertLines(1, "Sub Old()\r\nEnd Sub");

        Assert.True(this.manager.ImportProject(target, folder));

        Assert.Equal("Option Explicit\r\nSub A()\r\n    Debug.Print 1\r\nEnd Sub", Code(target, "Utils"));
        Assert.Equal("Private Sub Worksheet_Activate()\r\nEnd Sub", Code(target, "Sheet1"));
        Assert.Equal(2, target.VBComponents.Item("Counter").Type);
        Assert.Equal("Public Value As Long", Code(target, "Counter"));
        Assert.Equal(3, target.VBComponents.Item("Dialog").Type);
        Assert.Equal("Private Sub UserForm_Click()\r\nEnd Sub", Code(target, "Dialog"));
        // The Attribute line and the trailing line break are not part of the loaded code.
        Assert.Equal("Sub E()\r\nEnd Sub", Code(target, "Extra"));
        Assert.Equal(5, target.VBComponents.Count);
        Assert.Equal("modules/Extra.bas", ReadManifest(folder).Modules["Extra"].File);
    }

    [Fact]
    public void ImportsOneModuleFileFromTheExportFolder()
    {
        VBProject project = this.OpenBook("a", "Book1.xlsm");
        // With no folder given, export goes to GetExportPath, which the rest of this test reads
        // from.
        Assert.True(this.manager.ExportProject(project));
        string folder = this.manager.GetExportPath(project);
        string utilsFile = Path.Combine(folder, "modules", "Utils.bas");
        File.WriteAllText(utilsFile, "Attribute VB_Name = \"Utils\"\r\nSub B()\r\nEnd Sub\r\n");
        string helperFile = Path.Combine(folder, "modules", "Helper.bas");
        File.WriteAllText(helperFile, "Attribute VB_Name = \"Helper\"\r\nSub H()\r\nEnd Sub\r\n");

        // One call replaces an existing module and one adds a new one. Only the new one needs a
        // manifest entry.
        Assert.True(this.manager.ImportModuleByPath(project, utilsFile));
        Assert.True(this.manager.ImportModuleByPath(project, helperFile));

        Assert.Equal("Sub B()\r\nEnd Sub", Code(project, "Utils"));
        Assert.Equal("Sub H()\r\nEnd Sub", Code(project, "Helper"));
        Assert.Equal("modules/Helper.bas", ReadManifest(folder).Modules["Helper"].File);
    }

    [Fact]
    public void LoadingAModuleThatExistsReplacesItsCode()
    {
        VBProject project = this.OpenBook("a", "Book1.xlsm");
        string folder = Path.Combine(this.root, "in");
        Directory.CreateDirectory(Path.Combine(folder, "modules"));
        File.WriteAllText(Path.Combine(folder, "modules", "Utils.bas"), "Sub B()\r\nEnd Sub");
        var document = OfficeStandIn.OfficeObject.Create().With("VBProject", project);
        var entry = new ModuleInfo { Name = "Utils", Type = "Module", File = "modules/Utils.bas" };
        int count = project.VBComponents.Count;

        // TryLoadModule is private and reached by name. Renaming it or reordering its three
        // parameters breaks this call at run time, not at compile time.
        Assert.True((bool)typeof(VbaModuleManager).GetMethod("TryLoadModule", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(this.manager, new object[] { document, folder, entry }));

        // Loading over an existing module keeps the component count unchanged.
        Assert.Equal(count, project.VBComponents.Count);
        Assert.Equal("Sub B()\r\nEnd Sub", Code(project, "Utils"));
    }

    [Fact]
    public void ImportsFolderFilesMatchingItsHiddenSearchPattern()
    {
        VBProject project = this.OpenBook("a", "Book1.xlsm");
        string folder = Path.Combine(this.root, "in", "sub");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, RuntimeProbe.zc(720521484)), "Attribute VB_Name = \"Loose\"\r\nSub L()\r\nEnd Sub\r\n");
        File.WriteAllText(Path.Combine(folder, "Other.bas"), "Attribute VB_Name = \"Other\"\r\nSub O()\r\nEnd Sub\r\n");

        // The root "in" is passed while the files sit in "in/sub", so the search descends into
        // subfolders. The module takes its name from the file with an M in front, not from its
        // VB_Name line.
        Assert.True(this.manager.ImportFolderByPath(project, Path.Combine(this.root, "in")));

        // The stand-in pattern is the id's digits, so only the file of that name matches.
        Assert.Equal("Sub L()\r\nEnd Sub", Code(project, "M" + RuntimeProbe.zc(720521484)));
        Assert.False(this.manager.ModuleExists(project, "Other"));
    }

    [Fact]
    public void ExportChangedModulesRewritesOnlyModulesWhoseCodeDiffers()
    {
        VBProject project = this.OpenBook("a", "Book1.xlsm");
        string folder = Path.Combine(this.root, "backup");
        Assert.True(this.manager.ExportChangedModules(project, folder));
        // Every exported file is set to a fixed old time, so any rewrite shows up as a changed
        // timestamp.
        DateTime old = new DateTime(2000, 1, 1);
        // The manifest is left out; the four module files remain.
        string[] files = Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".json")).ToArray();
        Assert.Equal(4, files.Length);
        foreach (string file in files)
        {
            File.SetLastWriteTime(file, old);
        }
        project.VBComponents.Item("Utils").CodeModule.InsertLines(5, "Sub C()\r\nEnd Sub");

        Assert.True(this.manager.ExportChangedModules(project, folder));

        // Only Utils differs from its file, so it is the only file rewritten.
        Assert.Equal(new[] { Path.Combine(folder, "modules", "Utils.bas") }, files.Where(f => File.GetLastWriteTime(f) != old));
        Assert.Contains("Sub C()", File.ReadAllText(Path.Combine(folder, "modules", "Utils.bas")));
        Assert.Equal(4, ReadManifest(folder).Modules.Count);
    }

    [Theory]
    [InlineData("")]
    [InlineData("elsewhere/Other.xlsx")]
    public void UnknownProjectPathFindsNothing(string path)
    {
        this.OpenBook("a", "Book1.xlsm");

        // An empty path is passed as is, because combining it with the root would give the root
        // folder itself.
        Assert.Null(this.manager.FindProjectByPath(path.Length == 0 ? path : Path.Combine(this.root, path)));
    }

    [Fact]
    public void UnsavedProjectIsNotExported()
    {
        VBProject project = this.vbe.VBProjects.Add(new VBProject("VBAProject", ""));
        project.VBComponents.Add(1);
        string folder = Path.Combine(this.root, "export");

        Assert.False(this.manager.ExportProject(project, folder));
        // The refusal comes before any folder is created.
        Assert.False(Directory.Exists(folder));
        Assert.False(ProjectWatcher.IsArchiving);
    }

    [Fact]
    public void ProjectImportNeedsTheManifest()
    {
        VBProject project = this.OpenBook("a", "Book1.xlsm");
        string folder = Path.Combine(this.root, "loose");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "Extra.bas"), "Attribute VB_Name = \"Extra\"\r\nSub E()\r\nEnd Sub\r\n");

        // Project import requires export_list.json. Loose .bas files without it are not loaded.
        Assert.False(this.manager.ImportProject(project, folder));
        Assert.False(this.manager.ModuleExists(project, "Extra"));
    }
}
