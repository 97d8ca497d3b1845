/*
 * Implements a Windows Forms tool that turns the imagery and elevation layers currently selected
 * in the TerraExplorer project tree into pyramid files, one layer at a time. On load it walks the
 * selected tree items, records each raster layer in a list, and shows them in a checkable list
 * view whose row indexes match the list's indexes. Pressing the create button starts a
 * timer-driven loop: each tick hands one checked layer to an MPT or MPU creator, and the creator's
 * finished event advances the index and re-arms the timer. Creator events update the row status
 * and progress bar. After a successful build, the event points the layer's texture at the new
 * output file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using SLMPU;
using TerraExplorerX;

namespace PyramidTool
{
	internal class PyramidTool : Form
	{
        
        
		/// <summary>
		/// Runs before any instance exists, so the UI culture is set before the form loads its
		/// localized resources. A missing registry key or value falls back to 1033; a value that is
		/// not an integer makes int.Parse throw.
		/// </summary>
		static PyramidTool()
		{
			using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("Software\\Skyline\\TerraExplorer Globals"))
			{
				var value = registryKey?.GetValue("LanguageId", "1033") ?? "1033";
				var cultureInfo = new CultureInfo(int.Parse(value.ToString()));
				Thread.CurrentThread.CurrentUICulture = cultureInfo;
			}
		}

		
        private bool m_Force=false;
        /// <summary>
        /// When set, UseMPT always answers false, so every layer goes through the MPU creator
        /// whatever its block format.
        /// </summary>
        private bool m_ForceMPU=false;
        
        
        /// <summary>
        /// Set by the error event for the layer being built and read and cleared by the finished
        /// event, so an error affects only that one layer.
        /// </summary>
        private bool m_Error=false;
        
        
        private string m_ErrorString = "";
        
        
        /// <summary>
        /// Block formats are read from the globe options in PyramidTool_Load, before ReadAllLayers,
        /// because AddRaster copies them into each Raster.
        /// </summary>
        private tMPT_BLOCK_FORMAT m_colorFormat;
		
        private tMPT_BLOCK_FORMAT m_elevationFormat;

		
		private int m_Quality=85;
		
		
		private List<Raster> RasterList = new List<Raster>();
        
        /// <summary>
        /// Arguments are matched exactly and case-sensitively; "-mpu" forces the MPU path and
        /// "-force" sets m_Force.
        /// </summary>
        public PyramidTool(string[] args)
			
		{

			if ((args.Length!=0))
			{
                foreach(string arg in args)
                {
                    if (arg=="-force")
                    {
                        this.m_Force = true;
                    }

                    if (arg == "-mpu")
                    {
                        this.m_ForceMPU = true;
                    }
                }
			}
            
			this.InitializeComponent();
		}
		
		/// <summary>
		/// The setter unsubscribes the old creator before storing the new one, so handlers never
		/// stack across layers; assigning null only detaches. Both creators share the same three
		/// handlers.
		/// </summary>
		public CreateMPT MPTCreator
		{
			get
			{
				return this.m_MPTCreator;
			}
			set
			{
				if (this.m_MPTCreator != null)
				{
					this.m_MPTCreator.OnError -= this.MPUMPTCreator_OnError;
					this.m_MPTCreator.OnFinished -= this.MPUMPTCreator_OnFinished;
					this.m_MPTCreator.OnProgress -= this.MPUMPTCreator_OnProgress;
				}
				this.m_MPTCreator = value;
				if (value != null)
				{
					value.OnError += this.MPUMPTCreator_OnError;
					value.OnFinished += this.MPUMPTCreator_OnFinished;
					value.OnProgress += this.MPUMPTCreator_OnProgress;
				}
			}
		}
		

		public CreateMPU MPUCreator
		{
			get
			{
				return this.m_MPUCreator;
			}
			set
			{
				if (this.m_MPUCreator != null)
				{
					this.m_MPUCreator.OnError -= this.MPUMPTCreator_OnError;
					this.m_MPUCreator.OnFinished -= this.MPUMPTCreator_OnFinished;
					this.m_MPUCreator.OnProgress -= this.MPUMPTCreator_OnProgress;
				}
				this.m_MPUCreator = value;
				if (value != null)
				{
					value.OnError += this.MPUMPTCreator_OnError;
					value.OnFinished += this.MPUMPTCreator_OnFinished;
					value.OnProgress += this.MPUMPTCreator_OnProgress;
				}
			}
		}
		



		public void InitList()
		{
			this.ListView1.Items.Clear();
		}

		
		/// <summary>
		/// Names starting with "&lt;" return the text from the fourth character up to the first
		/// "&gt;" found from there. For example, "&lt;a:Roads&gt;" has "&gt;" at position 9, so
		/// Mid(4, 5) gives "Roads". Without a "&gt;", the name comes back unchanged.
		/// </summary>
		public string TranslateName(string RasterName)
		{
			var closePos = 0;
			string result;
			if (Strings.Left(RasterName, 1) != "<")
			{
				result = RasterName;
			}
			else
			{
				closePos = Strings.InStr(4, RasterName, ">");
				if (closePos == 0)
				{
					result = RasterName;
				}
				else
				{
					result = Strings.Mid(RasterName, 4, closePos - 4);
				}
			}
			return result;
		}

		
		/// <summary>
		/// Rows are added in RasterList order and start checked; work() and UpdateMyListView depend
		/// on row i matching RasterList[i].
		/// </summary>
		public void FillList()
		{
			this.ListView1.Items.Clear();
			ListViewItem listViewItem = null;
			for (int i = 0; i < this.RasterList.Count; i++)
			{
				Raster raster = this.RasterList[i];
				listViewItem = this.ListView1.Items.Add(this.TranslateName(this.RasterList[i].RasterName));
				listViewItem.Checked = true;
                var status = global::PyramidTool.Properties.Resources.Status_None;
                
				// A mip level above 1 shows as partial, and -1 shows as "?" in the last column.
				if (raster.RasterMipLavel > 1)
				{
                    status = global::PyramidTool.Properties.Resources.Status_Partial;
				}
				listViewItem.SubItems.Add(status);
				if (raster.RasterType == 3)
				{
                    listViewItem.SubItems.Add(global::PyramidTool.Properties.Resources.Image);
				}
				else
				{
                    listViewItem.SubItems.Add(global::PyramidTool.Properties.Resources.Elevation);
				}
				if (raster.RasterMipLavel == -1)
				{
					listViewItem.SubItems.Add("?");
				}
				else
				{
					listViewItem.SubItems.Add(raster.RasterMipLavel.ToString(CultureInfo.CurrentCulture));
				}
			}
		}

		
		/// <summary>
		/// Type 3 takes the color block format and any other type takes the elevation format;
		/// quality is the fixed m_Quality of 85.
		/// </summary>
		public void AddRaster(string RasterName, string RasterFullPipe, short RasterType, string RasterPlug, string RasterWKT, string RasterID, int RasterMipLavel, double X1, double Y1, double X2, double Y2)
		{
			Raster raster = new Raster();
			raster.RasterName = RasterName;
			raster.RasterFullPipe = RasterFullPipe;
			raster.RasterType = RasterType;
			raster.RasterPlug = RasterPlug;
			raster.RasterWKT = RasterWKT;
			raster.RasterID = RasterID;
			raster.RasterMipLavel = RasterMipLavel;
			if (RasterType == 3)
			{
				raster.RasterFormat = this.m_colorFormat;
			}
			else
			{
				raster.RasterFormat = this.m_elevationFormat;
			}
			raster.RasterQuality = this.m_Quality;
			raster.X1 = X1;
			raster.Y1 = Y1;
			raster.X2 = X2;
			raster.Y2 = Y2;
			this.RasterList.Add(raster);
		}
		
		/// <summary>
		/// Cancels whichever creator is active. Cancellation is expected to raise OnFinished with
		/// aborted set, which stops the loop without re-arming the timer.
		/// </summary>
		private void cmdAbort_Click(object eventSender, EventArgs eventArgs)
		{
			this.cmdAbort.Enabled = false;
			if (this.MPTCreator != null)
			{
				this.MPTCreator.Cancel();
			}
			if (this.MPUCreator != null)
			{
				this.MPUCreator.Cancel();
			}
			this.CreateMPU.Enabled = true;
			this.Cursor = Cursors.Default;
		}
		
		private void cmdClose_Click(object eventSender, EventArgs eventArgs)
		{
            this.Close();
		}



		private void PyramidTool_Load(object eventSender, EventArgs eventArgs)
		{
			
			this.cmdAbort.Enabled = false;
			this.Te = new TerraExplorer();
			this.SG = new SGWorld66();
            // The formats must be read before ReadAllLayers, because AddRaster stores them in each
            // Raster.
            this.m_colorFormat = (tMPT_BLOCK_FORMAT)SG.GetOptionParam("PyramidImageFormat");
            this.m_elevationFormat = (tMPT_BLOCK_FORMAT)SG.GetOptionParam("PyramidElevationFormat");
            if (this.Te == null)
			{
				this.Close();
			}
			this.ProjectTree = SG.ProjectTree;
			if (this.Te.FlyName != "NO_FLY")
			{
				this.ReadAllLayers();
				if (this.RasterList.Count == 0)
				{
                    this.ShowError(global::PyramidTool.Properties.Resources.NoImagerySelected);
					this.Close();
				}
			}
			// An empty plug-in path ends the tool, since every Create call needs it.
			this.strPlugPath = (string)SG.GetParam(500);
			if (string.IsNullOrEmpty(this.strPlugPath))
			{
                this.ShowError(global::PyramidTool.Properties.Resources.UpdateTE);
                this.Close();
			}
		}
		

		public void ReadAllLayers()
		{
			this.InitList();
			this.SearchTreeForRasters("", false);
			this.FillList();
		}

		

		/// <summary>
		/// With an empty ID and ParentSelected false, the walk follows the selected items. Inside a
		/// group it steps to the first child, then to each next sibling. An empty ID ends each
		/// level.
		/// </summary>
		public void SearchTreeForRasters(string ItemID, bool ParentSelected)
		{
			ItemCode nextCode;
			ItemCode firstCode;
			string id = "";
			firstCode = ItemCode.SELECTED;
			nextCode = ItemCode.SELECTED;
			if (ParentSelected)
			{
				firstCode = ItemCode.CHILD;
				nextCode = ItemCode.NEXT;
			}
			id = this.ProjectTree.GetNextItem(ItemID, firstCode);
			while (id.Length>0)
			{
				if (this.ProjectTree.IsGroup(id))
				{
					this.SearchTreeForRasters(id, true);
				}
				else
				{
					ITerraExplorerObject66 obj = this.ProjectTree.GetObject(id);
					if (obj.ObjectType == ObjectTypeCode.OT_IMAGERY_LAYER || obj.ObjectType == ObjectTypeCode.OT_ELEVATION_LAYER)
					{
						this.WorkOnObj(obj, id);
					}
				}
				id = this.ProjectTree.GetNextItem(id, nextCode);
			}
		}

		
		/// <summary>
		/// Layer WKT stays null when the layer's coordinate system is not valid; work() later
		/// replaces it with the target WKT.
		/// </summary>
		public void WorkOnObj(ITerraExplorerObject66 MyObj, string ItemID)
		{
			short rasterType = 0;
			int rasterMipLavel = 0;
			double x;
			double y;
			double rx;
			double ry;
			string rasterName;
			string fullPipe;
			string rasterPlug;
			if (MyObj != null)
			{
                x = 0.0;
				y = 0.0;
				rx = 0.0;
				ry = 0.0;
                rasterType = 0;

				
				string WKT = null;
				
				var RasterLayer = (ITerrainRasterLayer66)MyObj;
				if (RasterLayer.CoordinateSystem.IsWktValid())
					WKT = RasterLayer.CoordinateSystem.WellKnownText;

				rasterName = RasterLayer.FillStyle.Texture.FileName;
				fullPipe = (string)RasterLayer.GetParam(8);
                

				// A ".\" path is made absolute against the project folder. For example,
				// ".\img.tif" with project "C:\p\a.fly" becomes "C:\p" + "\img.tif".
				if (rasterName.StartsWith(".\\"))
					rasterName = System.IO.Path.GetDirectoryName(SG.Project.Name) + rasterName.Substring(1);

				if (MyObj.ObjectType == ObjectTypeCode.OT_IMAGERY_LAYER)
				{
					rasterType = 3;
				}
                
				if (MyObj.ObjectType == ObjectTypeCode.OT_ELEVATION_LAYER)
				{
					rasterType = 4;
				}
                
                // Only imagery (3) and elevation (4) layers get a nonzero type, so other objects
                // add nothing.
                if (rasterType > 0)
				{

                    rasterPlug = (string)MyObj.GetParam(1);
                    rasterMipLavel = (int)MyObj.GetParam(3);
					x = (double)MyObj.GetParam(4);
                    y = (double)MyObj.GetParam(5);
                    rx = (double)MyObj.GetParam(6);
                    ry = (double)MyObj.GetParam(7);

					this.AddRaster(rasterName,fullPipe,rasterType,rasterPlug,WKT,ItemID, rasterMipLavel, x,y,rx,ry);
				}
			}
		}
		
		/// <summary>
		/// Starts the batch at index 0. The timer tick drives the actual work so the click handler
		/// returns at once.
		/// </summary>
		private void CreateMPU_Click(object eventSender, EventArgs eventArgs)
		{
			if (this.RasterList.Count <= 0)
			{
                this.ShowError(global::PyramidTool.Properties.Resources.NoImagerySelected);
				return;
			}
			this.CreateMPU.Enabled = false;
			this.cmdAbort.Enabled = true;
			Cursor = Cursors.WaitCursor;
			this.WorkOnIdx = 0;
			this.Timer1.Enabled = true;
		}
		
		/// <summary>
		/// Chooses MPT unless MPU is forced or the layer's own format is the MPU block format.
		/// </summary>
		private bool UseMPT(tMPT_BLOCK_FORMAT Format)
		{
			bool result;
			if (this.m_ForceMPU)
			{
				result = false;
			}
			else
			{
				if (Format.Equals(tMPT_BLOCK_FORMAT.MPTF_MPU))
				{
					result = false;
				}
				else
				{
					result = true;
				}
			}
			return result;
		}
		
		/// <summary>
		/// For a checked row, a creator starts and the method returns with the timer still off;
		/// OnFinished advances and re-arms it. An unchecked row is skipped by advancing and
		/// re-arming here.
		/// </summary>
		private void work()
		{
			string poutFileName;
			int length;
			if (this.ListView1.Items[this.WorkOnIdx].Checked)
			{

                Raster raster = this.RasterList[this.WorkOnIdx];
				
				bool MPTUsed = this.UseMPT(raster.RasterFormat);
				if (MPTUsed)
				{
					this.MPTCreator = new CreateMPT();
                    this.MPUCreator = null;
                }
				else
				{
					this.MPUCreator = new CreateMPU();
                    this.MPTCreator = null;
                }
				
				this.lbStatus.Text = global::PyramidTool.Properties.Resources.Status_Initializing;
				this.UpdateMyListView(this.WorkOnIdx, this.lbStatus.Text);
				// Names in "<...>" form are written next to the fly file, or into the temp folder
				// when the fly path does not exist. For example, fly "C:\p\a.fly" and name
				// "<a:Roads>" give "C:\p\" + "Roads." and then "C:\p\Roads.mpt".
				if (Strings.Left(raster.RasterName, 1) == "<")
				{
					if (PyramidTool.GetFileAttributes(this.Te.FlyName) == INVALID_FILE_ATTRIBUTES)
					{
						var tempPath = new StringBuilder(512);
						length = PyramidTool.GetTempPath(512, tempPath);
						poutFileName = Strings.Left(tempPath.ToString(), length);
					}
					else
					{
						poutFileName = this.Te.FlyName;
						// InStrRev gives a 1-based position, so Left keeps the trailing separator
						// before the name is appended.
						length = Strings.InStrRev(poutFileName, Path.DirectorySeparatorChar.ToString());
						if (length != 0)
						{
							poutFileName = Strings.Left(poutFileName, length);
						}
					}
					
					poutFileName = poutFileName + TranslateName(raster.RasterName) + ".";
                    poutFileName = System.IO.Path.ChangeExtension(poutFileName, ".mpt");
				}
				// Geopackage (handle pipe syntax)
				else if (raster.RasterFullPipe != null && raster.RasterFullPipe.IndexOf("|gpkg:TABLE=") != -1)
				{
					// The table name runs from after the marker to the next "|". For example,
					// "x.gpkg" with table "tiles" becomes ChangeExtension("x.gpkg", "tiles.mpt"),
					// which is "x.tiles.mpt".
					var tableName = raster.RasterFullPipe.Substring(raster.RasterFullPipe.IndexOf("|gpkg:TABLE=") + "|gpkg:TABLE=".Length);
					if (tableName.IndexOf('|') != -1) {
						tableName = tableName.Split('|')[0];
					}
					poutFileName = System.IO.Path.ChangeExtension(raster.RasterName, tableName + ".mpt");
				}
				else
				{
					poutFileName = System.IO.Path.ChangeExtension(raster.RasterName, ".mpt");
				}
				
				string DefWKT = "GEOGCS[\"WGS84 Coordinate System\",DATUM[\"WGS 1984\",SPHEROID[\"WGS 1984\",6378137,298.257223563],TOWGS84[0,0,0,0,0,0,0],AUTHORITY[\"EPSG\",\"6326\"]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433],AUTHORITY[\"EPSG\",\"4326\"],AUTHORITY[\"SBMG\",\"LAT-LONG,LAT-LONG,WGS84,METERS\"]]";
				string GlobeWKT = SG.Terrain.CoordinateSystem.WellKnownText;
				if (MPTUsed)
				{
					if (SG.Terrain.CoordinateSystem.IsWktValid())
					{
						// When the globe uses the default geographic WKT, the coarsest resolution
						// is 180/128 = 1.40625. Otherwise it is BestMPP shifted by the level
						// count; for example, 0.5 with 10 levels gives 0.5 × 1024 = 512.
						if (GlobeWKT.CompareTo(DefWKT) == 0)
							
							MPTCreator.SetMpp(0.0, 180.0 / 128 );
                        else
                        {
                            double minmpp = SG.Terrain.BestMPP * (1 << SG.Terrain.Levels);
							MPTCreator.SetMpp(0.0, minmpp);
                        }
						// From here on, the globe's own system is the reprojection target. If the
						// globe WKT is invalid, the default WKT stays the target.
						DefWKT = GlobeWKT;
						
					}
					// A layer without a valid WKT gets the target WKT as its source.
					if (raster.RasterWKT == null)
						raster.RasterWKT = DefWKT;
	 
					MPTCreator.Reproject(raster.RasterWKT, DefWKT);
                    MPTCreator.SetGeoLocation(raster.X1, raster.Y1, raster.X2, raster.Y2);




                    MPTCreator.SetOutputFormat((int)raster.RasterFormat,raster.RasterQuality);
                    MPTCreator.Create(raster.RasterPlug,raster.RasterFullPipe,poutFileName,this.strPlugPath,true,false,true,(MPUType)raster.RasterType);
				}
				else
				{
					MPUCreator.Create(raster.RasterPlug, raster.RasterFullPipe, poutFileName, this.strPlugPath, true, false, true, (MPUType)raster.RasterType);
                }
				return;
			}
			this.WorkOnIdx++;
			this.Timer1.Enabled = true;
		}
		
		/// <summary>
		/// Cancels and detaches any running creator so its events do not reach a closing form.
		/// </summary>
		private void PyramidTool_FormClosed(object eventSender, FormClosedEventArgs eventArgs)
		{
			if (this.MPTCreator != null)
			{
				this.MPTCreator.Cancel();
				this.MPTCreator = null;
			}
			if (this.MPUCreator != null)
			{
				this.MPUCreator.Cancel();
				this.MPUCreator = null;
			}
		}

		/// <summary>
		/// Creator events may arrive off the UI thread, so each handler re-invokes itself on the
		/// form's thread before touching controls.
		/// </summary>
		private void MPUMPTCreator_OnError(SLMPU.E_MPU errorCode, string errorString)
		{

			if (this.InvokeRequired)
			{
				this.Invoke(new MethodInvoker((() => { MPUMPTCreator_OnError(errorCode, errorString); })));
				return;
			}


			var statusString = string.Format(CultureInfo.CurrentCulture, global::PyramidTool.Properties.Resources.MpuError, errorString, errorCode);
			this.lbStatus.Text = statusString;
			this.UpdateMyListView(this.WorkOnIdx, this.lbStatus.Text);
			this.m_Error = true;
			this.m_ErrorString = errorString;
		}
		
		private void MPUMPTCreator_OnFinished(bool aborted, string outputFilename)
		{

			if (this.InvokeRequired)
			{
				this.Invoke(new MethodInvoker((() => { MPUMPTCreator_OnFinished(aborted, outputFilename); })));
				return;
			}
			// The layer is looked up again by its tree ID and its texture is repointed to the
			// output file only when the build neither aborted nor reported an error.
			if (!aborted && !m_Error && this.Te != null)
			{
                this.lbStatus.Text = global::PyramidTool.Properties.Resources.ReplaceSourceWithPyramid;
                this.UpdateMyListView(this.WorkOnIdx, this.lbStatus.Text);
                var RasterLayer = (ITerrainRasterLayer66)this.ProjectTree.GetObject(this.RasterList[this.WorkOnIdx].RasterID);
                if(RasterLayer != null)
                {
                    RasterLayer.FillStyle.Texture.FileName = outputFilename;
                    RasterLayer.Refresh(0);
                }
			}
			// A completed layer, failed or not, clears the error state and moves on. An aborted
			// one leaves the index and timer alone, which stops the batch.
			if (!aborted)
			{
				if (!this.m_Error)
				{
					this.lbStatus.Text = global::PyramidTool.Properties.Resources.Status_Success;
				}
				else
				{
					this.lbStatus.Text = this.m_ErrorString;
				}
				this.m_Error = false;
				this.m_ErrorString = "";
				this.UpdateMyListView(this.WorkOnIdx, this.lbStatus.Text);
				this.WorkOnIdx++;
				this.Timer1.Enabled = true;
			}
			else
			{
				this.lbStatus.Text = global::PyramidTool.Properties.Resources.Status_Aborted;
				this.UpdateMyListView(this.WorkOnIdx, this.lbStatus.Text);
				this.ProgressBar1.Value = 0;
			}
		}
		
		private void MPUMPTCreator_OnProgress(double Percent)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new MethodInvoker((() => { MPUMPTCreator_OnProgress(Percent); })));
				return;
			}
			// Percent is a fraction: 0.42 gives a bar value of 42 and a status of 42 formatted
			// through the resource string.
			this.ProgressBar1.Value = (int)(Percent * 100.0);
			this.lbStatus.Text = string.Format(CultureInfo.CurrentCulture, global::PyramidTool.Properties.Resources.MpuProgress, Percent * 100.0);
			this.UpdateMyListView(this.WorkOnIdx, this.lbStatus.Text);
		}
		

		public void UpdateMyListView(int Idx, string status)
		{
			// Subitem 1 is the status column added by FillList.
			this.ListView1.Items[Idx].SubItems[1].Text = status;
		}

		
		/// <summary>
		/// Once the index passes the end, the tick resets the UI and releases the creators.
		/// Otherwise it disables itself so that only one layer runs at a time.
		/// </summary>
		private void Timer1_Tick(object eventSender, EventArgs eventArgs)
		{
			if (this.WorkOnIdx >= this.RasterList.Count)
			{
				this.MPUCreator = null;
				this.MPTCreator = null;
				this.CreateMPU.Enabled = true;
				this.Cursor = Cursors.Default;
				this.cmdAbort.Enabled = false;
			}
			else
			{
				this.Timer1.Enabled = false;
				this.work();
			}
		}
		

		private void ShowError(string message)
		{
			MessageBox.Show(message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}


		[DebuggerNonUserCode]
		protected override void Dispose(bool Disposing)
		{
			if (Disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(Disposing);
		}


		[DebuggerStepThrough]
		private void InitializeComponent()
		{
            this.components = new Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(PyramidTool));
			this.ToolTip1 = new ToolTip(this.components);
			this.cmdClose = new Button();
			this.cmdClose.Click += new EventHandler(cmdClose_Click);
			this.Timer1 = new System.Windows.Forms.Timer(this.components);
			this.Timer1.Tick += new EventHandler(Timer1_Tick);
			this.cmdAbort = new Button();
			this.cmdAbort.Click += new EventHandler(cmdAbort_Click);
			this.ProgressBar1 = new ProgressBar();
			this.CreateMPU = new Button();
			this.CreateMPU.Click += new EventHandler(CreateMPU_Click);
			this.ListView1 = new ListView();
			this._ListView1_ColumnHeader_1 = new ColumnHeader();
			this._ListView1_ColumnHeader_2 = new ColumnHeader();
			this._ListView1_ColumnHeader_3 = new ColumnHeader();
			this._ListView1_ColumnHeader_4 = new ColumnHeader();
			this.lbStatus = new Label();
			this.SuspendLayout();
			resources.ApplyResources(this.cmdClose, "cmdClose");
			cmdClose.BackColor = SystemColors.Control;
			cmdClose.Cursor = Cursors.Default;
			cmdClose.ForeColor = SystemColors.ControlText;
			cmdClose.Name = "cmdClose";
			cmdClose.UseVisualStyleBackColor = true;
			resources.ApplyResources(this.cmdAbort, "cmdAbort");
			cmdAbort.BackColor = SystemColors.Control;
			cmdAbort.Cursor = Cursors.Default;
			cmdAbort.ForeColor = SystemColors.ControlText;
			cmdAbort.Name = "cmdAbort";
			cmdAbort.UseVisualStyleBackColor = true;
			resources.ApplyResources(this.ProgressBar1, "ProgressBar1");
			ProgressBar1.Name = "ProgressBar1";
			resources.ApplyResources(this.CreateMPU, "CreateMPU");
			CreateMPU.Cursor = Cursors.Default;
			CreateMPU.ForeColor = SystemColors.ControlText;
			CreateMPU.Name = "CreateMPU";
			CreateMPU.UseVisualStyleBackColor = true;
			resources.ApplyResources(this.ListView1, "ListView1");
			ListView1.BackColor = SystemColors.Window;
			ListView1.CheckBoxes = true;
			ListView1.Columns.AddRange(new ColumnHeader[] {
			this._ListView1_ColumnHeader_1,
			this._ListView1_ColumnHeader_2,
			this._ListView1_ColumnHeader_3,
			this._ListView1_ColumnHeader_4});
			ListView1.ForeColor = SystemColors.WindowText;
			ListView1.GridLines = true;
			ListView1.Name = "ListView1";
			ListView1.UseCompatibleStateImageBehavior = false;
			ListView1.View = View.Details;
			resources.ApplyResources(this._ListView1_ColumnHeader_1, "_ListView1_ColumnHeader_1");
			resources.ApplyResources(this._ListView1_ColumnHeader_2, "_ListView1_ColumnHeader_2");
			resources.ApplyResources(this._ListView1_ColumnHeader_3, "_ListView1_ColumnHeader_3");
			resources.ApplyResources(this._ListView1_ColumnHeader_4, "_ListView1_ColumnHeader_4");
			lbStatus.BackColor = SystemColors.Control;
			lbStatus.BorderStyle = BorderStyle.Fixed3D;
			lbStatus.Cursor = Cursors.Default;

			resources.ApplyResources(this.lbStatus, "lbStatus");
			lbStatus.ForeColor = SystemColors.ControlText;
			lbStatus.Name = "lbStatus";
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = AutoScaleMode.Font;
			this.BackColor = SystemColors.Control;
			this.Controls.Add(this.cmdClose);
			this.Controls.Add(this.cmdAbort);
			this.Controls.Add(this.ProgressBar1);
			this.Controls.Add(this.CreateMPU);
			this.Controls.Add(this.ListView1);
			this.Controls.Add(this.lbStatus);

			this.Cursor = Cursors.Default;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PyramidTool";
			FormClosed += new FormClosedEventHandler(this.PyramidTool_FormClosed);
			Load += new EventHandler(this.PyramidTool_Load);
			this.ResumeLayout(false);
		}


		/// <summary>
		/// Used to test whether the fly path exists; a missing path yields -1, which matches
		/// INVALID_FILE_ATTRIBUTES.
		/// </summary>
		[DllImport("kernel32", EntryPoint = "GetFileAttributesA", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
		private static extern int GetFileAttributes(string lpFileName);
		
		/// <summary>
		/// Returns the count of characters written, which trims the 512-capacity buffer to the temp
		/// folder path.
		/// </summary>
		[DllImport("kernel32", EntryPoint = "GetTempPathA", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
		private static extern int GetTempPath(int nBufferLength, StringBuilder lpBuffer);
		
		private IContainer components;
		
		public ToolTip ToolTip1;
		
		public Button cmdClose;
		
		public System.Windows.Forms.Timer Timer1;
		
		public Button cmdAbort;
		
		public ProgressBar ProgressBar1;
		
		public Button CreateMPU;
		
		public ColumnHeader _ListView1_ColumnHeader_1;
		
		public ColumnHeader _ListView1_ColumnHeader_2;
		
		public ColumnHeader _ListView1_ColumnHeader_3;
		
		public ColumnHeader _ListView1_ColumnHeader_4;
		
		public ListView ListView1;
		
		public Label lbStatus;
		
		private const short INVALID_FILE_ATTRIBUTES = -1;
		
		private CreateMPU m_MPUCreator;
		
		private CreateMPT m_MPTCreator;
		
		private string strPlugPath;
		
		/// <summary>
		/// Index shared by RasterList and ListView1 rows for the layer currently being built.
		/// </summary>
		private int WorkOnIdx;

		private SGWorld66 SG;

		private IProjectTree66 ProjectTree;

		private TerraExplorer Te;

		
		/// <summary>
		/// One entry per found layer. RasterID is the project tree ID used to write the output file
		/// back to that layer.
		/// </summary>
		private sealed class Raster
		{
			
			public short RasterType;
			
			public string RasterID;
			
			public int RasterMipLavel;
			
			public tMPT_BLOCK_FORMAT RasterFormat;
			
			public int RasterQuality;
			
			public double X1;
			
			public double Y1;
			
			public double X2;
			
			public double Y2;

			public string RasterName = string.Empty;
			
			public string RasterFullPipe = string.Empty;
			
			public string RasterPlug = string.Empty;
			
			public string RasterWKT = string.Empty;
		}
	}
}
