/*
 * Runs the built plug-in's DC and CR commands through the stub RhinoApp.RunScript, then checks the
 * active document, the template file beside the plug-in and what went to the console. The static
 * constructor loads the plug-in once and keeps its load messages apart. Each test then starts with
 * an empty document and a fresh output writer. Run supplies the typed input through Console.In
 * before it runs one command line. DC tests read the template it wrote, and CR tests check the
 * copies it adds, moves or deletes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.PlugIns;
using Xunit;

namespace RhinoDcCr.Tests
{
    // One class: the loaded plug-in, the active document and the console are static.
    public class CommandTests
    {
        /// <summary>
        /// Climbs four folders from the test output to the plug-in project's Debug build, so the
        /// plug-in must be built before these tests run.
        /// </summary>
        static readonly string PlugInPath = Path.GetFullPath(
            Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net10.0/RhinoDcCr.rhp"));
        static readonly string TemplatePath = Path.Combine(Path.GetDirectoryName(PlugInPath), "模板.dwg");
        static readonly StringWriter LoadOutput = new StringWriter();
        static readonly LoadReturnCode LoadCode;
        readonly StringWriter output = new StringWriter();

        /// <summary>
        /// Redirects the console before loading, so messages printed during OnLoad land in
        /// LoadOutput and not in any test's output.
        /// </summary>
        static CommandTests()
        {
            Console.SetOut(LoadOutput);
            LoadCode = PlugIn.Load(PlugInPath);
        }

        public CommandTests()
        {
            // Only the document is replaced; the loaded commands and the Ortho setting carry over
            // between tests.
            RhinoDoc.ActiveDoc = new RhinoDoc();
            Console.SetOut(output);
        }

        static Result Run(string script, string input = "")
        {
            // Move reads the target point from Console.In; empty input makes ReadLine return null,
            // which cancels just as a blank line does.
            Console.SetIn(new StringReader(input));
            // True only means the command name was recognised; the command's own outcome is read
            // from LastCommandResult.
            Assert.True(RhinoApp.RunScript(script, false));
            return Command.LastCommandResult;
        }

        static List<Guid> Ids() => RhinoDoc.ActiveDoc.Objects.Select(o => o.Id).ToList();

        static Point3d Centre(Func<Guid, bool> which)
        {
            var box = BoundingBox.Empty;
            foreach (var obj in RhinoDoc.ActiveDoc.Objects.Where(o => which(o.Id)))
                box.Union(obj.Geometry.GetBoundingBox(true));
            return box.Center;
        }

        // A line and a point, centre 6.25,2,1, both selected and exported with DC.
        static List<Guid> ExportTwoObjects()
        {
            var objects = RhinoDoc.ActiveDoc.Objects;
            objects.Add(new LineCurve(new Point3d(10, 0, 0), new Point3d(12.5, 0, 0)));
            objects.Add(new Point(new Point3d(0, 4, 2)));
            objects.Select(Ids());
            Assert.Equal(Result.Success, Run("DC"));
            return Ids();
        }

        [Fact]
        public void LoadSaysSo()
        {
            Assert.Equal(LoadReturnCode.Success, LoadCode);
            Assert.Contains("RhinoDcCr 已加载", LoadOutput.ToString());
            Assert.Contains("插件目录：" + Path.GetDirectoryName(PlugInPath), LoadOutput.ToString());
        }

        [Fact]
        public void DcExportsTheSelectionToTheTemplate()
        {
            var objects = RhinoDoc.ActiveDoc.Objects;
            var selected = objects.Add(new Point(new Point3d(1, 2, 3)));
            objects.Add(new Point(new Point3d(4, 5, 6)));
            // Nothing is selected yet, so the stub's Export returns Nothing before writing a file.
            Assert.Equal(Result.Nothing, Run("DC"));

            objects.Select(new[] { selected });
            Assert.Equal(Result.Success, Run("DC"));
            var exported = new List<GeometryBase>();
            foreach (var item in File3dm.Read(TemplatePath).Objects)
                exported.Add(item.Geometry);
            Assert.Equal(new Point3d(1, 2, 3), Assert.IsType<Point>(Assert.Single(exported)).Location);
        }

        [Fact]
        public void CrMovesTheCopiesFromTheirCentreToThePickedPoint()
        {
            var originals = ExportTwoObjects();
            // German culture reads a comma as the decimal mark; the point must still parse as
            // three numbers, as the stub parses with the invariant culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // Reaching centre 10,20,30 needs the full move 3.75,18,29; with Ortho on, the stub's
            // Move would keep only Y, so this checks that CR moves freely and leaves Ortho on
            // afterwards.
            ApplicationSettings.ModelAidSettings.Ortho = true;
            var result = Run("CR", "10,20,30\n");
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal(Result.Success, result);
            Assert.True(ApplicationSettings.ModelAidSettings.Ortho);
            Assert.Equal(new Point3d(10, 20, 30), Centre(id => !originals.Contains(id)));
            Assert.Equal(new Point3d(6.25, 2, 1), Centre(originals.Contains));
        }

        [Fact]
        public void CrDeletesTheCopiesWhenTheMoveIsCancelled()
        {
            var originals = ExportTwoObjects();
            Assert.Equal(Result.Cancel, Run("CR", "\n"));
            // Only the originals remain, so the imported copies were removed.
            Assert.Equal(originals, Ids());
        }

        [Fact]
        public void CrNeedsATemplateWithObjects()
        {
            RhinoDoc.ActiveDoc.Objects.Add(new Point(new Point3d(1, 1, 1)));
            var before = Ids();
            File.Delete(TemplatePath);
            Assert.Equal(Result.Failure, Run("CR"));
            Assert.Contains("未找到模板", output.ToString());

            // An empty 3dm file gives a template with no objects, so CR finds nothing to import
            // and adds nothing.
            Assert.True(new File3dm().Write(TemplatePath, 0));
            Assert.Equal(Result.Nothing, Run("CR"));
            Assert.Contains("未找到新导入的对象。", output.ToString());
            Assert.Equal(before, Ids());
        }
    }
}
