/*
 * Adds two commands to Rhino that share one DWG template file stored beside the plug-in assembly.
 * DC runs Rhino's command-line export to that file. CR imports the file and finds the new objects
 * by comparing object IDs from before and after the import. It then selects those objects and
 * starts a Move from the center of their bounding box, with Ortho turned off for the move. If the
 * move does not succeed, the imported objects are deleted.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Rhino.PlugIns;

namespace RhinoDcCr
{
    public class RhinoDcCrPlugin : PlugIn
    {
        /// <summary>
        /// The constructor assigns this, so it holds the most recently constructed instance.
        /// </summary>
        public static RhinoDcCrPlugin Instance { get; private set; }

        public RhinoDcCrPlugin()
        {
            Instance = this;
        }

        /// <summary>
        /// AtStartup makes OnLoad run, and print its messages, when Rhino starts rather than when a
        /// command is first used.
        /// </summary>
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            RhinoApp.WriteLine("RhinoDcCr 已加载，固定命令：DC / CR。");
            RhinoApp.WriteLine("插件目录：{0}", PluginFiles.DirectoryPath);
            return LoadReturnCode.Success;
        }
    }

    static class PluginFiles
    {
        internal static string DirectoryPath
        {
            get
            {
                // If Assembly.Location is empty, no directory can be derived, so the getter throws
                // instead of building a relative path; the command try blocks report that error.
                var directory = Path.GetDirectoryName(typeof(RhinoDcCrPlugin).Assembly.Location);
                if (string.IsNullOrEmpty(directory))
                    throw new InvalidOperationException("无法获取插件所在目录，请重新安装 RhinoDcCr.rhp。");
                return directory;
            }
        }

        /// <summary>
        /// Both commands use this single path, so CR reads back whatever DC last wrote there.
        /// </summary>
        internal static string TemplatePath => Path.Combine(DirectoryPath, "模板.dwg");

        /// <summary>
        /// The invariant culture and round-trip "R" format keep full precision and a dot as the
        /// decimal separator, so comma-decimal locales can't add extra commas to the point text;
        /// (1.5, 2, 0) becomes "1.5,2,0".
        /// </summary>
        internal static string FormatPoint(Point3d point)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0:R},{1:R},{2:R}",
                point.X,
                point.Y,
                point.Z);
        }
    }

    /// <summary>
    /// ScriptRunner style is what lets RunCommand drive other commands through RhinoApp.RunScript.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class RhinoDC : Command
    {
        public static RhinoDC Instance { get; private set; }

        public RhinoDC()
        {
            Instance = this;
        }

        public override string EnglishName => "DC";

        public override string LocalName => "DC";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (doc == null) return Result.Failure;

            try
            {
                var path = PluginFiles.TemplatePath;
                RhinoApp.WriteLine("DC 导出路径：{0}", path);

                // The path is quoted so spaces survive, the dash picks the command-line form of
                // Export, and _Enter accepts its options; false means the script itself could not
                // run.
                if (!RhinoApp.RunScript("_-Export \"" + path + "\" _Enter", false))
                    return Result.Failure;

                return Command.LastCommandResult;
            }
            catch (Exception exception)
            {
                RhinoApp.WriteLine("DC 导出失败：{0}", exception.Message);
                return Result.Failure;
            }
        }
    }

    [CommandStyle(Style.ScriptRunner)]
    public class RhinoCR : Command
    {
        public static RhinoCR Instance { get; private set; }

        public RhinoCR()
        {
            Instance = this;
        }

        public override string EnglishName => "CR";

        public override string LocalName => "CR";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (doc == null) return Result.Failure;

            try
            {
                var path = PluginFiles.TemplatePath;
                if (!File.Exists(path))
                {
                    RhinoApp.WriteLine("未找到模板：{0}", path);
                    RhinoApp.WriteLine("请先运行 DC 导出，或将 模板.dwg 放在插件同一目录。");
                    return Result.Failure;
                }

                // Any object whose ID is missing from this snapshot after the import counts as
                // imported.
                var beforeIds = new HashSet<Guid>();
                foreach (var obj in doc.Objects)
                    beforeIds.Add(obj.Id);
                RhinoApp.WriteLine("CR 导入路径：{0}", path);
                if (!RhinoApp.RunScript("_-Import \"" + path + "\" _Enter", false))
                    return Result.Failure;

                var importResult = Command.LastCommandResult;
                if (importResult != Result.Success)
                    return importResult;

                RhinoApp.Wait();

                var importedIds = new List<Guid>();
                // An empty box stays invalid until a real box is unioned in, so imported objects
                // without geometry lead to the Failure below.
                var importBounds = BoundingBox.Empty;
                foreach (var obj in doc.Objects)
                {
                    if (beforeIds.Contains(obj.Id))
                        continue;

                    importedIds.Add(obj.Id);
                    if (obj.Geometry != null)
                        importBounds.Union(obj.Geometry.GetBoundingBox(true));
                }

                if (importedIds.Count == 0)
                {
                    RhinoApp.WriteLine("未找到新导入的对象。");
                    return Result.Nothing;
                }

                if (!importBounds.IsValid)
                    return Result.Failure;

                // Leaving only the imported objects selected makes the scripted Move act on
                // exactly them.
                doc.Objects.UnselectAll();
                doc.Objects.Select(importedIds);
                doc.Views.Redraw();

                // The saved Ortho value is restored in finally on every exit path, exceptions
                // included.
                var oldOrtho = ApplicationSettings.ModelAidSettings.Ortho;
                try
                {
                    ApplicationSettings.ModelAidSettings.Ortho = false;

                    // "w" marks world coordinates; a box from (0,0,0) to (10,4,0) gives base point
                    // "w5,4,0", and the trailing space ends that point entry.
                    var moveResult = RhinoApp.RunScript(
                        "_Move w" + PluginFiles.FormatPoint(importBounds.Center) + " ",
                        false)
                        ? Command.LastCommandResult
                        : Result.Failure;

                    // Any other result, such as a cancelled move, falls through to deleting the
                    // imported objects.
                    if (moveResult == Result.Success)
                        return Result.Success;

                    // 移动失败时清除已导入的几何体，防止留下未移位的脏数据
                    foreach (var id in importedIds)
                        doc.Objects.Delete(id, true);
                    doc.Views.Redraw();

                    return moveResult;
                }
                finally
                {
                    ApplicationSettings.ModelAidSettings.Ortho = oldOrtho;
                }
            }
            catch (Exception exception)
            {
                // By this point the inner finally has already restored Ortho, so only the message
                // and Failure remain.
                RhinoApp.WriteLine("CR 导入失败：{0}", exception.Message);
                return Result.Failure;
            }
        }
    }
}
