using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PyramidTool.Tests
{
	// Drives the real form on the stand-in host; run with MONO_IOMAP=all, as the host writes ".\" paths.
	public class PyramidToolTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		private PyramidTool form;

		public PyramidToolTests()
		{
			Directory.CreateDirectory(this.folder);
			File.WriteAllText(Path.Combine(this.folder, "a.tif"), "imagery A");
			File.WriteAllText(Path.Combine(this.folder, "b.dem"), "elevation B");
		}

		private string ProjectPath => Path.Combine(this.folder, "project.xml");

		public void Dispose()
		{
			this.form.Close();
			this.form.Dispose();
			Directory.Delete(this.folder, true);
		}

		// Writes the project, then starts the tool on it as Program does and shows it, so that Load runs.
		private void Start(string project, params string[] args)
		{
			File.WriteAllText(this.ProjectPath, project);
			Environment.SetEnvironmentVariable("HOST_PROJECT", this.ProjectPath);
			this.form = new PyramidTool(args);
			this.form.Show();
			Application.DoEvents();
		}

		private void PumpUntil(Func<bool> done)
		{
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
			this.form.CreateMPU.PerformClick();
			this.PumpUntil(() => this.form.CreateMPU.Enabled);
		}

		private string[][] Rows()
		{
			return this.form.ListView1.Items.Cast<ListViewItem>().Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text).ToArray()).ToArray();
		}

		private string[] LayerFiles()
		{
			return XDocument.Load(this.ProjectPath).Root.Descendants().Where(item => item.Name != "Group").Select(item => (string)item.Attribute("File")).ToArray();
		}

		private string Output(string name)
		{
			return File.ReadAllText(Path.Combine(this.folder, name));
		}

		[Fact]
		public void ListsTheSelectedLayersAndTheLayersOfSelectedGroups()
		{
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
	}
}
