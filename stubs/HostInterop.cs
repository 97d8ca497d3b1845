// Stand-in for the host's interop, not the host: it serves the project
// in the XML file that the setting HOST_PROJECT names, with only the members that PyramidTool calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace TerraExplorerX
{
	public enum ItemCode { NEXT, CHILD, SELECTED }

	public enum ObjectTypeCode { OT_IMAGERY_LAYER, OT_ELEVATION_LAYER }

	public class TerraExplorer
	{
		public string FlyName { get; } = Environment.GetEnvironmentVariable("HOST_PROJECT") ?? "NO_FLY";
	}

	public class SGWorld66
	{
		private readonly XElement root;

		public SGWorld66()
		{
			this.Project = new Project { Name = Environment.GetEnvironmentVariable("HOST_PROJECT") };
			this.root = this.Project.Name == null ? new XElement("Project") : XDocument.Load(this.Project.Name).Root;
			this.ProjectTree = new ProjectTree(this.root, this.Project.Name);
			this.Terrain = new Terrain
			{
				CoordinateSystem = new CoordinateSystem { WellKnownText = (string)this.root.Attribute("Wkt") },
				BestMPP = (double?)this.root.Attribute("BestMPP") ?? 1,
				Levels = (int?)this.root.Attribute("Levels") ?? 0,
			};
		}

		public Project Project { get; }

		public IProjectTree66 ProjectTree { get; }

		public Terrain Terrain { get; }

		// PyramidImageFormat or PyramidElevationFormat: a format's name in the project, an MPT format where it names none.
		public object GetOptionParam(string name)
		{
			return (int)Enum.Parse(typeof(SLMPU.tMPT_BLOCK_FORMAT), (string)this.root.Attribute(name) ?? "MPTF_JPEG");
		}

		// 500: the folder of the host's plug-ins, here the stand-in's own.
		public object GetParam(int code)
		{
			return code == 500 ? Path.GetDirectoryName(typeof(SGWorld66).Assembly.Location) : null;
		}
	}

	public class Project
	{
		public string Name { get; set; }
	}

	public class Terrain
	{
		public CoordinateSystem CoordinateSystem { get; set; }

		public double BestMPP { get; set; }

		public int Levels { get; set; }
	}

	public class CoordinateSystem
	{
		public string WellKnownText { get; set; }

		public bool IsWktValid()
		{
			return !string.IsNullOrEmpty(this.WellKnownText);
		}
	}

	public interface IProjectTree66
	{
		string GetNextItem(string id, ItemCode code);

		bool IsGroup(string id);

		ITerraExplorerObject66 GetObject(string id);
	}

	public interface ITerraExplorerObject66
	{
		ObjectTypeCode ObjectType { get; }

		object GetParam(int code);
	}

	public interface ITerrainRasterLayer66 : ITerraExplorerObject66
	{
		CoordinateSystem CoordinateSystem { get; }

		FillStyle FillStyle { get; }

		void Refresh(int flags);
	}

	// The project's groups and layers in document order; an item's id is its index there.
	internal class ProjectTree : IProjectTree66
	{
		private readonly List<XElement> items;

		private readonly string path;

		public ProjectTree(XElement root, string path)
		{
			this.items = root.Descendants().ToList();
			this.path = path;
		}

		public string GetNextItem(string id, ItemCode code)
		{
			XElement next;
			if (code == ItemCode.SELECTED)
				next = this.items.Skip(id == "" ? 0 : int.Parse(id) + 1).FirstOrDefault(item => (bool?)item.Attribute("Selected") == true);
			else if (code == ItemCode.CHILD)
				next = this.items[int.Parse(id)].Elements().FirstOrDefault();
			else
				next = this.items[int.Parse(id)].ElementsAfterSelf().FirstOrDefault();
			return next == null ? "" : this.items.IndexOf(next).ToString(CultureInfo.InvariantCulture);
		}

		public bool IsGroup(string id)
		{
			return this.items[int.Parse(id)].Name == "Group";
		}

		public ITerraExplorerObject66 GetObject(string id)
		{
			return new Layer(this.items[int.Parse(id)], this.path);
		}
	}

	// An <Imagery> or <Elevation> element: File, Plug, MipLevel, X1, Y1, X2, Y2, Pipe and Wkt.
	internal class Layer : ITerrainRasterLayer66
	{
		private static readonly string[] Params = { null, "Plug", null, "MipLevel", "X1", "Y1", "X2", "Y2", "Pipe" };

		private readonly XElement element;

		private readonly string path;

		public Layer(XElement element, string path)
		{
			this.element = element;
			this.path = path;
			this.CoordinateSystem = new CoordinateSystem { WellKnownText = (string)element.Attribute("Wkt") };
			this.FillStyle = new FillStyle { Texture = new Texture(element, path) };
		}

		public ObjectTypeCode ObjectType
		{
			get { return this.element.Name == "Elevation" ? ObjectTypeCode.OT_ELEVATION_LAYER : ObjectTypeCode.OT_IMAGERY_LAYER; }
		}

		public CoordinateSystem CoordinateSystem { get; }

		public FillStyle FillStyle { get; }

		// 1 the plug-in's name, 3 the mip level, 4 to 7 the geolocation, 8 the pipe with its file resolved against the project's folder.
		public object GetParam(int code)
		{
			string value = (string)this.element.Attribute(Params[code]) ?? (code == 3 ? "-1" : "0");
			switch (code)
			{
				case 1:
					return value;
				case 3:
					return int.Parse(value, CultureInfo.InvariantCulture);
				case 8:
					return Path.Combine(Path.GetDirectoryName(this.path), value);
				default:
					return double.Parse(value, CultureInfo.InvariantCulture);
			}
		}

		public void Refresh(int flags)
		{
		}
	}

	public class FillStyle
	{
		public Texture Texture { get; set; }
	}

	public class Texture
	{
		private readonly XElement element;

		private readonly string path;

		internal Texture(XElement element, string path)
		{
			this.element = element;
			this.path = path;
		}

		// Setting it changes the layer and saves the project file.
		public string FileName
		{
			get
			{
				return (string)this.element.Attribute("File");
			}
			set
			{
				this.element.SetAttributeValue("File", value);
				this.element.Document.Save(this.path);
			}
		}
	}
}
