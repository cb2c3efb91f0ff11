/*
 * Keeps the list of frames for one input folder and derives a smoothed target brightness for each
 * frame from the measured mean luminance of the frames.
 */
using System;
using System.Collections;
using System.IO;
using FirstCutTimelapse.Models;

namespace FirstCutTimelapse.Models
{
	public class SourceImages
	{
		public SourceImages()
		{
			this.Folder = "";
			// Frames stays null here, so it must be assigned before AddImage is called.
			this.Frames = null;
			this.TemporaryFolder = "";
		}
		public SourceImages(string folder) : this(folder, null)
		{
		}
		public SourceImages(string folder, ArrayList files)
		{
			_folder = String.Copy(folder);
			if(files == null)
			{
				_numFiles = 0;
				_frames = new ArrayList();
				return;
			}
			_numFiles = files.Count;
			_frames = new ArrayList();
			for (int i = 0; i < _numFiles; i++)
			{
				// Only the bare file name of each path is stored; a null list gives an empty frame
				// list and a count of zero.
				_frames.Add(new ImageInfo(Path.GetFileName((string)files[i])));
			}
		}
		private string _folder;
		public string Folder
		{
			get { return _folder; }
			set
			{
				_folder = value;
			}
		}
		private ArrayList _frames;
		public ArrayList Frames
		{
			get { return _frames; }
			set
			{
				_frames = value;
			}
		}
		private int _numFiles;
		public int NumFiles
		{
			get { return _numFiles; }
			set
			{
				_numFiles = value;
			}
		}
		private string _temporaryFolder;
		public string TemporaryFolder
		{
			get { return _temporaryFolder; }
			set
			{
				_temporaryFolder = value;
			}
		}
		public void AddImage(string fileName)
		{
			_frames.Add(new ImageInfo(fileName));
		}
		public void AddImage(FileInfo fi, int index)
		{
			_frames.Add(new ImageInfo(fi, index));
		}
		public void CalculateDesiredLuminance(int smoothingFrames)
		{
			// Each target is (n-1) parts the previous target plus one part the frame's own
			// luminance, divided by n. With n = 4, frames of 100 and 120 give (3*100 + 120)/4 =
			// 105, and n = 1 copies each value. Frames must not be empty.
			double numThisFrame = smoothingFrames - 1;
			double sum = smoothingFrames;
			double mean = ((ImageInfo)Frames[0]).Histogram.meanLuminance;
			((ImageInfo)Frames[0]).Histogram.desiredLuminance = mean;
			for (int frame = 1; frame < Frames.Count; frame++)
			{
				mean = (numThisFrame * mean + ((ImageInfo)Frames[frame]).Histogram.meanLuminance) / sum;
				((ImageInfo)Frames[frame]).Histogram.desiredLuminance = mean;
			}
		}
	}
}
