/*
 * Holds the markers that drive segmentation: each seed has a byte name, a homogeneous position
 * whose W component marks it as placed, extra landmark positions and a soft growth limit, and
 * raises property changes so bound views refresh. GumSeed collects the tooth seeds of one side and
 * never limits growth, while ToothSeed adds a random light colour and root data.
 */
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Distance;
using BrileDor.Graphics.Model;
using BrileDor.MathLib;
using BrileDor.Geometry.Utilities;
using BrileDor.Tools;
using BrileDor.Geometry.TreeStructure;
using System.Windows.Media;

namespace BrileDor.Geometry.Segment
{
	public class Seed : CommonBase, IPositionValue, IColorPosValue
	{
		private IMesh mesh;
		protected static Random rand = new Random();
		protected HVector pos = new HVector(0, 0, 0, 0);

		public IList<Landmark> AuxPosition { get; } = new List<Landmark>();

		public XForm XForm { get; set; } = new XForm();

		/// <summary>
		/// The segmentation stops queuing neighbours of a triangle whose centre lies farther than
		/// this from the seed, for groups whose low four bits are nonzero.
		/// </summary>
		public double SoftLimit { get; set; } = 10.0;

		public Seed(byte name, string title)
		{
			Name = name;
			Title = title;
		}

		public HVector Pos
		{
			get => pos;
			set
			{
				if (pos != value)
				{
					pos = value;
					NotifyPropertyChanged("Pos");
					NotifyPropertyChanged("Valid");
				}
			}
		}

		public Point3D Point
		{
			get => new Point3D(pos.X, pos.Y, pos.Z);
			set
			{
				// Writes the stored components directly and leaves W alone, so only Point and
				// Valid are raised, not Pos.
				if (pos.X != value.X || pos.Y != value.Y || pos.Z != value.Z)
				{
					pos.X = value.X;
					pos.Y = value.Y;
					pos.Z = value.Z;
					NotifyPropertyChanged("Point");
					NotifyPropertyChanged("Valid");
				}
			}
		}

		/// <summary>
		/// not inotify since it's not changeable from external
		/// </summary>
		public byte Name { get; }
		public string Title { get; }

		/// <summary>
		/// A W of zero means not placed; Reset and a W-zero registration both produce this state.
		/// </summary>
		public bool Valid => pos.W != 0;

		public IMesh Model
		{
			get => mesh;
			set
			{
				mesh = value;
				// Each assignment builds a new OBB tree and recomputes the bad contours for the
				// new mesh.
				ObbTree = new ObbTree(mesh, 0);
				BadContours = new MeshDiagnosis(mesh).GetBadContour();
				NotifyPropertyChanged("Model");
			}
		}
		public ObbTree ObbTree { get; set; }
		public IList<IPolyline2> BadContours { get; private set; }

		public System.Windows.Media.Color Color { get; set; }

		/// <summary>
		/// W of zero clears the seed and its landmarks; a first valid point or one within 3 units
		/// moves the main position; any farther point becomes a landmark, e.g. seed 0x21 with two
		/// landmarks names the next one S_21^02.
		/// </summary>
		public void RegisterSeed(HVector pos)
		{
			if (pos.W == 0)
			{
				Pos = pos;
				AuxPosition.Clear();
			}
			else if (!Valid)
				Pos = pos;
			else if ((Pos - pos).Length < 3.0)
				Pos = pos;
			else
			{
				var aux = new NotifyLandmark(pos) { Name = string.Format("S_{0:x2}^{1:00}", Name, AuxPosition.Count) };
				aux.PropertyChanged += OnAuxSeedChanged;
				AuxPosition.Add(aux);
			}

			NotifyPropertyChanged("Pos");
		}

		/// <summary>
		/// Surfaces a landmark move as a Pos change of its owning seed.
		/// </summary>
		private void OnAuxSeedChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Pos")
			{
				NotifyPropertyChanged("Pos");
			}
		}

		public override string ToString()
		{
			return $"{Name:X2}";
		}

		public void Notify(string propertyName)
		{
			NotifyPropertyChanged(propertyName);
		}

		public void Reset()
		{
			// Handlers are detached first so cleared landmarks no longer raise this seed's events.
			foreach (var aux in AuxPosition)
			{
				(aux as INotifyPropertyChanged).PropertyChanged -= OnAuxSeedChanged;
			}
			AuxPosition.Clear();
			Pos = new HVector(0, 0, 0, 0);
			NotifyPropertyChanged("Valid");
		}
	}

	public class GumSeed : Seed
	{
		public ICollection<ToothSeed> Children { get; } = new ObservableCollection<ToothSeed>();

		public GumSeed(byte name, string title) : base(name, title)
		{
			// An unbounded limit means the distance check never stops gum growth.
			SoftLimit = float.MaxValue;
			base.Color = System.Windows.Media.Color.FromArgb(255, 255, 127, 127);
		}

		public void AddChild(ToothSeed child)
		{
			// Keeps the high four bits, then maps even multiples of 16 down by 16: tooth 0x35
			// gives 0x30 and tooth 0x45 gives 0x40 then 0x30, so both fit gum 0x30.
			byte teethId = (byte)(child.Name & 0xf0);
			teethId = teethId % 32 == 16 ? teethId : (byte)(teethId - 16);
			if (teethId != Name)
				throw new ArgumentException($"Tooth is not on the same side {child.Name:X2}");

			Children.Add(child);
		}

		public ToothSeed FindTooth(byte name)
		{
			foreach (var child in Children)
			{
				if (child.Name == name)
					return child;
			}

			return null;
		}
	}

	public class ToothSeed : Seed
	{
		private IMesh root;

		public ToothSeed(byte name, string title) : base(name, title)
		{
			// Each channel is drawn from 127 to 254, giving light colours.
			base.Color = System.Windows.Media.Color.FromArgb(255,
				(byte)rand.Next(127, 255),
				(byte)rand.Next(127, 255),
				(byte)rand.Next(127, 255));
		}

		public HVector RootDirection { get; set; }

		public IMesh Root
		{
			get => root;
			set
			{
				root = value;
				NotifyPropertyChanged("Root");
			}
		}

        public IMesh Merged { get; set; }

        public IMesh Attachment { get; set; }
    }
}
