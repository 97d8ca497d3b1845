// Stand-in for the host's pyramid library, with only the members that PyramidTool calls.
// It writes a short header of what it was given, then the source's bytes in blocks, on a thread of its own.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace SLMPU
{
	public enum tMPT_BLOCK_FORMAT { MPTF_JPEG, MPTF_PNG, MPTF_RAW, MPTF_MPU }

	public enum E_MPU { MPU_E_SOURCE = 1 }

	public enum MPUType { MPU_IMAGERY = 3, MPU_ELEVATION = 4 }

	public abstract class Creator
	{
		private const int BlockSize = 65536;

		private volatile bool cancelled;

		protected string Settings = "";

		public event Action<E_MPU, string> OnError;

		public event Action<bool, string> OnFinished;

		// The fraction done, from 0 to 1.
		public event Action<double> OnProgress;

		public void Create(string plug, string pipe, string outputFile, string plugPath, bool flag1, bool flag2, bool flag3, MPUType type)
		{
			string header = "kind=" + this.GetType().Name + "\nplug=" + plug + "\npipe=" + pipe + "\ntype=" + type + "\n" + this.Settings + "\n";
			new Thread(() => this.Build(header, pipe.Split('|')[0], outputFile)) { IsBackground = true }.Start();
		}

		public void Cancel()
		{
			this.cancelled = true;
		}

		private void Build(string header, string source, string outputFile)
		{
			byte[] data;
			try
			{
				data = File.ReadAllBytes(source);
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				this.OnError?.Invoke(E_MPU.MPU_E_SOURCE, e.Message);
				this.OnFinished?.Invoke(false, outputFile);
				return;
			}
			using (var output = File.Create(outputFile))
			{
				byte[] headerBytes = Encoding.UTF8.GetBytes(header);
				output.Write(headerBytes, 0, headerBytes.Length);
				for (int done = 0; done < data.Length && !this.cancelled; done += BlockSize)
				{
					output.Write(data, done, Math.Min(BlockSize, data.Length - done));
					this.OnProgress?.Invoke(Math.Min(done + BlockSize, data.Length) / (double)data.Length);
				}
			}
			this.OnFinished?.Invoke(this.cancelled, outputFile);
		}
	}

	public class CreateMPU : Creator
	{
	}

	public class CreateMPT : Creator
	{
		public void SetMpp(double min, double max)
		{
			this.Settings += FormattableString.Invariant($"mpp={min} {max}\n");
		}

		public void Reproject(string sourceWkt, string targetWkt)
		{
			this.Settings += "source wkt=" + sourceWkt + "\ntarget wkt=" + targetWkt + "\n";
		}

		public void SetGeoLocation(double x1, double y1, double x2, double y2)
		{
			this.Settings += FormattableString.Invariant($"geolocation={x1} {y1} {x2} {y2}\n");
		}

		public void SetOutputFormat(int format, int quality)
		{
			this.Settings += "format=" + (tMPT_BLOCK_FORMAT)format + "\nquality=" + quality + "\n";
		}
	}
}
