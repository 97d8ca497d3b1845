/*
 * xUnit tests that drive the PyramidTool form against the stub host, which loads the project XML
 * named by the HOST_PROJECT environment variable. Each test writes sources and a project into its
 * own temporary folder, starts the form, clicks Create and pumps messages until the build ends. It
 * then checks the list rows, the pyramid files the stub library wrote and the File attributes
 * saved back into the project. Parallel runs are off because HOST_PROJECT and the registry key are
 * process-wide, so concurrent tests would read each other's project.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PyramidTool.Tests
{
	// Drives the real form on the stand-in host; run with MONO_IOMAP=all, as the host writes ".\" paths.
	public class PyramidToolTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets a fresh folder, which
		/// Dispose deletes.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		/// <summary>
		/// Stays null in tests that never call Start, hence the null checks in Dispose.
		/// </summary>
		private PyramidTool form;

		public PyramidToolTests()
		{
			Directory.CreateDirectory(this.folder);
			// These texts are what the stub library copies after its header, so output checks end
			// with them.
			File.WriteAllText(Path.Combine(this.folder, "a.tif"), "imagery A");
			File.WriteAllText(Path.Combine(this.folder, "b.dem"), "elevation B");
		}

		private string ProjectPath => Path.Combine(this.folder, "project.xml");

		public void Dispose()
		{
			this.form?.Close();
			this.form?.Dispose();
			Directory.Delete(this.folder, true);
		}

		// Writes the project, then starts the tool on it as Program does and shows it, so that Load runs.
		private void Start(string project, params string[] args)
		{
			File.WriteAllText(this.ProjectPath, project);
			// The stub host reads this variable when the form builds it, so it must be set before
			// the constructor runs.
			Environment.SetEnvironmentVariable("HOST_PROJECT", this.ProjectPath);
			this.form = new PyramidTool(args);
			this.form.Show();
			Application.DoEvents();
		}

		private void PumpUntil(Func<bool> done)
		{
			// A build that never ends fails with "timed out" instead of hanging the run.
			DateTime deadline = DateTime.Now.AddSeconds(30);
			while (!done())
			{
				Assert.True(DateTime.Now < deadline, "timed out");
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		private void Create()
		{
			// CreateMPU is disabled while rows build, so its re-enabling marks the end of the
			// whole run.
			this.form.CreateMPU.PerformClick();
			this.PumpUntil(() => this.form.CreateMPU.Enabled);
		}

		private string[][] Rows()
		{
			// Column 0 is the file, 1 the status, 2 the layer kind and 3 the mip level.
			return this.form.ListView1.Items.Cast<ListViewItem>().Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text).ToArray()).ToArray();
		}

		private string[] LayerFiles()
		{
			// Reads the file from disk, which the stub's Texture.FileName setter saves on each
			// change. Layers come back in document order.
			return XDocument.Load(this.ProjectPath).Root.Descendants().Where(item => item.Name != "Group").Select(item => (string)item.Attribute("File")).ToArray();
		}

		private string Output(string name)
		{
			return File.ReadAllText(Path.Combine(this.folder, name));
		}

		[Fact]
		public void ListsTheSelectedLayersAndTheLayersOfSelectedGroups()
		{
			// off.tif is neither selected nor under a selected group, so it gets no row. The
			// nested group's layer does, so selection reaches every depth. A MipLevel of -1 shows
			// as "?", and the <<<mem>>> name shows without its brackets.
			this.Start(@"<Project>
	<Imagery File="".\off.tif"" Plug=""tif"" Pipe=""off.tif"" MipLevel=""2"" />
	<Group Selected=""true"">
		<Group>
			<Imagery File="".\a.tif"" Plug=""tif"" Pipe=""a.tif"" MipLevel=""-1"" />
		</Group>
		<Elevation File=""/data/b.dem"" Plug=""dem"" Pipe=""/data/b.dem"" MipLevel=""3"" />
	</Group>
	<Elevation Selected=""true"" File=""&lt;&lt;&lt;mem&gt;&gt;&gt;"" Plug=""mem"" Pipe=""m.dem"" MipLevel=""1"" />
</Project>");
			Assert.Equal(new[]
			{
				new[] { this.folder + "\\a.tif", "None", "Image", "?" },
				new[] { "/data/b.dem", "Partial", "Elevation", "3" },
				new[] { "mem", "None", "Elevation", "1" },
			}, this.Rows());
		}

		// The form's type initializer reads the key; it has run in this domain already, so it runs again in a new one.
		[Fact]
		public void StartsWithoutTheHostsSettingsKey()
		{
			const string key = "Software\\Skyline\\TerraExplorer Globals";
			// Restored in finally, with LanguageId 1033, so later tests still find the key.
			Registry.CurrentUser.DeleteSubKeyTree(key);
			AppDomain domain = AppDomain.CreateDomain("no key", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				// Passes as long as the type initializer throws nothing without the key.
				domain.DoCallBack(() => RuntimeHelpers.RunClassConstructor(typeof(PyramidTool).TypeHandle));
			}
			finally
			{
				AppDomain.Unload(domain);
				using (RegistryKey settings = Registry.CurrentUser.CreateSubKey(key))
					settings.SetValue("LanguageId", 1033);
			}
		}

		[Fact]
		public void CreateBuildsEachCheckedRowAndPointsItsLayerAtThePyramid()
		{
			this.Start(@"<Project PyramidImageFormat=""MPTF_PNG"" PyramidElevationFormat=""MPTF_RAW"" Wkt=""LOCAL_CS[&quot;globe&quot;]"" BestMPP=""0.5"" Levels=""3"">
	<Group Selected=""true"">
		<Imagery File="".\a.tif"" Plug=""tif"" Pipe=""a.tif"" X1=""1"" Y1=""2"" X2=""3"" Y2=""4"" Wkt=""LOCAL_CS[&quot;a&quot;]"" />
		<Imagery File="".\skip.tif"" Plug=""tif"" Pipe=""skip.tif"" />
		<Elevation File="".\b.dem"" Plug=""dem"" Pipe=""b.dem|band=1"" X1=""5"" Y1=""6"" X2=""7"" Y2=""8"" />
	</Group>
</Project>");
			// Unchecking skip.tif must leave its File as it was and write no skip.mpt.
			this.form.ListView1.Items[1].Checked = false;
			this.Create();

			// BestMPP 0.5 and Levels 3 give an expected mpp range of 0 to 4. The layer's own Wkt
			// is the source, and the blank line ends the settings before the source bytes.
			Assert.Equal("kind=CreateMPT\nplug=tif\npipe=" + this.folder + "/a.tif\ntype=MPU_IMAGERY\nmpp=0 4\nsource wkt=LOCAL_CS[\"a\"]\ntarget wkt=LOCAL_CS[\"globe\"]\ngeolocation=1 2 3 4\nformat=MPTF_PNG\nquality=85\n\nimagery A", this.Output("a.mpt"));
			// b.dem has no Wkt, so the project's WKT is expected as its source too. The pipe keeps
			// "|band=1", but the stub reads only the part before the bar.
			Assert.StartsWith("kind=CreateMPT\nplug=dem\npipe=" + this.folder + "/b.dem|band=1\ntype=MPU_ELEVATION\nmpp=0 4\nsource wkt=LOCAL_CS[\"globe\"]\n", this.Output("b.mpt"));
			Assert.EndsWith("geolocation=5 6 7 8\nformat=MPTF_RAW\nquality=85\n\nelevation B", this.Output("b.mpt"));
			// Built rows now point at their pyramids, and the unchecked row keeps its relative
			// path.
			Assert.Equal(new[] { this.folder + "\\a.mpt", ".\\skip.tif", this.folder + "\\b.mpt" }, this.LayerFiles());
			Assert.Equal(new[] { "Done", "None", "Done" }, this.Rows().Select(row => row[1]));
			Assert.False(File.Exists(Path.Combine(this.folder, "skip.mpt")));
		}

		[Theory]
		[InlineData("MPTF_MPU")]
		[InlineData("MPTF_JPEG", "-mpu")]
		public void BuildsAnMpuForTheMpuFormatOrTheMpuFlag(string format, params string[] args)
		{
			this.Start(@"<Project PyramidImageFormat=""" + format + @""">
	<Imagery Selected=""true"" File="".\a.tif"" Plug=""tif"" Pipe=""a.tif"" />
</Project>", args);
			this.Create();

			// The MPU builder gets no settings, so the blank line follows the type directly, and
			// the output is still named a.mpt.
			Assert.StartsWith("kind=CreateMPU\nplug=tif\npipe=" + this.folder + "/a.tif\ntype=MPU_IMAGERY\n\nimagery A", this.Output("a.mpt"));
		}

		[Fact]
		public void NamesTheOutputOfAGeoPackageTableAndOfANamedLayer()
		{
			this.Start(@"<Project>
	<Group Selected=""true"">
		<Imagery File="".\g.gpkg"" Plug=""gpkg"" Pipe=""a.tif|gpkg:TABLE=roads|level=1"" />
		<Elevation File=""&lt;&lt;&lt;hills&gt;&gt;&gt;"" Plug=""mem"" Pipe=""b.dem"" />
	</Group>
</Project>");
			this.Create();

			// The GeoPackage output takes the File stem plus the table name, g.roads. The
			// <<<hills>>> layer is named from inside its brackets.
			Assert.Equal(new[] { this.folder + "\\g.roads.mpt", this.folder + "/hills.mpt" }, this.LayerFiles());
			Assert.EndsWith("imagery A", this.Output("g.roads.mpt"));
			Assert.EndsWith("elevation B", this.Output("hills.mpt"));
		}

		[Fact]
		public void AMissingSourceShowsItsErrorAndTheNextRowStillRuns()
		{
			this.Start(@"<Project>
	<Group Selected=""true"">
		<Imagery File="".\gone.tif"" Plug=""tif"" Pipe=""gone.tif"" />
		<Imagery File="".\a.tif"" Plug=""tif"" Pipe=""a.tif"" />
	</Group>
</Project>");
			this.Create();

			// The stub reports the read failure's message, which names the missing file, into the
			// status column.
			Assert.Contains("gone.tif", this.Rows()[0][1]);
			Assert.Equal("Done", this.Rows()[1][1]);
			// The failed row keeps its relative path, while the next row is still built and
			// repointed.
			Assert.Equal(new[] { ".\\gone.tif", this.folder + "\\a.mpt" }, this.LayerFiles());
		}

		[Fact]
		public void AbortStopsTheRunningBuild()
		{
			// 1 MiB gives the stub's 65536-byte loop 16 blocks, so several progress updates come
			// before the end and Abort can land mid-build.
			File.WriteAllBytes(Path.Combine(this.folder, "big.tif"), new byte[1 << 20]);
			this.Start(@"<Project>
	<Imagery Selected=""true"" File="".\big.tif"" Plug=""tif"" Pipe=""big.tif"" />
</Project>");
			this.form.lbStatus.TextChanged += (sender, e) =>
			{
				// Clicks only while Abort is enabled, so later status changes after the abort
				// click nothing.
				if (this.form.lbStatus.Text.EndsWith("% done") && this.form.cmdAbort.Enabled)
					this.form.cmdAbort.PerformClick();
			};
			this.form.CreateMPU.PerformClick();
			// An aborted run is awaited through its row status rather than through the CreateMPU
			// button.
			this.PumpUntil(() => this.Rows()[0][1] == "Aborted");

			Assert.True(this.form.CreateMPU.Enabled);
			Assert.False(this.form.cmdAbort.Enabled);
			// An aborted build leaves the layer pointing at its source.
			Assert.Equal(new[] { ".\\big.tif" }, this.LayerFiles());
		}
	}
}
