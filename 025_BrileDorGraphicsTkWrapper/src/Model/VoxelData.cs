/*
 * Holds a 3D voxel grid as one flat byte array, laid out slice by slice, then row by row, then
 * column by column. Each voxel is its intensity bytes followed by one alpha byte. The pixel format
 * fixes the voxel size. Changing the format or the dimensions reallocates the array and drops its
 * contents. Save writes a series of records, each a tag, a byte count and a payload. Open reads
 * those records back, rebuilds the strides from the loaded dimensions and then calls NotifyReset.
 */
using System;
using System.Text;
using System.Windows.Media;
using BrileDor.MathLib;

namespace BrileDor.Graphics.TkWrapper.Model
{
    public class VoxelData : Tools.CommonBase
    {
        /// <summary>
        /// Maps a format name back to a PixelFormats value. Open passes in the text that Save wrote
        /// with PixelFormat.ToString(). Any name not listed, including null, falls to
        /// PixelFormats.Default.
        /// </summary>
        public static PixelFormat GetPixelFormat(string pf) {
            switch(pf){
                case "Bgr101010":
                    return PixelFormats.Bgr101010;
                case "Bgr24":
                    return PixelFormats.Bgr24;
                case "Bgr32":
                    return PixelFormats.Bgr32;
                case "Bgr555":
                    return PixelFormats.Bgr555;
                case "Bgr565":
                    return PixelFormats.Bgr565;
                case "Bgra32":
                    return PixelFormats.Bgra32;
                case "BlackWhite":
                    return PixelFormats.BlackWhite;
                case "Cmyk32":
                    return PixelFormats.Cmyk32;
                case "Gray16":
                    return PixelFormats.Gray16;
                case "Gray2":
                    return PixelFormats.Gray2;
                case "Gray32Float":
                    return PixelFormats.Gray32Float;
                case "Gray4":
                    return PixelFormats.Gray4;
                case "Gray8":
                    return PixelFormats.Gray8;
                case "Indexed1":
                    return PixelFormats.Indexed1;
                case "Indexed2":
                    return PixelFormats.Indexed2;
                case "Indexed4":
                    return PixelFormats.Indexed4;
                case "Indexed8":
                    return PixelFormats.Indexed8;
                case "Pbgra32":
                    return PixelFormats.Pbgra32;
                case "Prgba128Float":
                    return PixelFormats.Prgba128Float;
                case "Prgba64":
                    return PixelFormats.Prgba64;
                case "Rgb128Float":
                    return PixelFormats.Rgb128Float;
                case "Rgb24":
                    return PixelFormats.Rgb24;
                case "Rgb48":
                    return PixelFormats.Rgb48;
                case "Rgba128Float":
                    return PixelFormats.Rgba128Float;
                case "Rgba64":
                    return PixelFormats.Rgba64;
                default:
                    return PixelFormats.Default;
            }
        }
        /// <summary>
        /// Record tags in the saved stream. Each is written as an int32 and followed by an int32
        /// payload length. Open matches them case by case.
        /// </summary>
        private const int VoxelTag = 0x0d0000;
        private const int DepthTag = 0x0d0001;
        private const int HeightTag = 0x0d0002;
        private const int WidthTag = 0x0d0003;
        private const int PixelFormatTag = 0x0d0004;
        private const int BoundingBoxTag = 0x0d0005;
        private const int VoxelDataTag = 0x0d0020;

        private PixelFormat pf;
        /// <summary>
        /// Whole bytes per voxel for the intensity part, rounded up, plus one alpha byte; Gray8 gives (8 + 7) / 8 + 1 = 2.
        /// </summary>
        private int bytePerVoxel = 2;
        /// <summary>
        /// Byte distance between neighbouring slices and between neighbouring rows. Both are
        /// derived from Width, Height and bytePerVoxel, and are recomputed whenever those change or
        /// a file is loaded.
        /// </summary>
        private int sliceStride;
        private int rowStride;
        private BrileDor.MathLib.BoundingBox box = new BrileDor.MathLib.BoundingBox();

        /// <summary>
        /// pf starts at its default value, so setting Gray8 runs the setter: bytePerVoxel becomes
        /// 2, and a zero-size LA is allocated because all dimensions are still 0.
        /// </summary>
        public VoxelData() {
            this.PixelFormat = PixelFormats.Gray8;
        }

        public byte[] LA { get; set; }

        public int Depth { get; private set; }
        public int Height { get; private set; }
        public int Width { get; private set; }

        public BrileDor.MathLib.BoundingBox Box {
            get { return box; }
            set {
                if (this.box != value) {
                    this.box = value;
                    NotifyPropertyChanged("Box");
                }
            }
        }


        public uint texID { get; set; }


        public bool Reset { get; set;}

        public PixelFormat PixelFormat {
            get { return pf; }
            set {
                if (pf != value) {
                    pf = value;
                    this.bytePerVoxel = (pf.BitsPerPixel + 7) / 8 + 1;
                    // Reallocating here discards any voxel data already in LA, so set the format
                    // before filling voxels.
                    AllocateBuffer();
                }
            }
        }

        /// <summary>
        /// Zero sizes are allowed and give an empty buffer. Every call replaces LA, even when the
        /// sizes are unchanged.
        /// </summary>
        public void SetDimension(int width, int height, int depth) {
            if (width < 0) throw new ArgumentException("width < 0");
            if (height < 0) throw new ArgumentException("height < 0");
            if (depth < 0) throw new ArgumentException("depth < 0");
            this.Width = width;
            this.Height = height;
            this.Depth = depth;
            AllocateBuffer();
        }

        public void NotifyReset() {
            this.Reset = true;
            NotifyPropertyChanged("Reset");
        }

        /// <summary>
        /// The strides use bytePerVoxel, while the array length uses 1 + BitsPerPixel / 8. For
        /// Gray8 both are 2 bytes per voxel.
        /// </summary>
        private void AllocateBuffer() {
            this.sliceStride = this.Height * this.Width * this.bytePerVoxel;
            this.rowStride = this.Width *  this.bytePerVoxel;
            this.LA = new byte[this.Depth * this.Height * this.Width * (1 + this.PixelFormat.BitsPerPixel / 8)];
        }

        public void SetIntensity(int s, int r, int c, byte value) {
            // With Gray8 (bytePerVoxel 2), Width 4 and Height 3, rowStride is 8 and sliceStride is
            // 24. Voxel s=1, r=2, c=3 therefore sits at 24 + 16 + 6 = 46. Indices are not
            // range-checked, so an out-of-range index surfaces as the array's
            // IndexOutOfRangeException.
            this.LA[s * this.sliceStride + r * this.rowStride + c * this.bytePerVoxel] = value;
        }

        public void SetAlpha(int s, int r, int c, byte value) {
            // The alpha byte follows the intensity bytes, at offset BitsPerPixel / 8; for the
            // Gray8 example above that is 46 + 1 = 47.
            this.LA[s * this.sliceStride + r * this.rowStride + c * this.bytePerVoxel + this.PixelFormat.BitsPerPixel / 8] = value;
        }

        /// <summary>
        /// Records are written in the order header, depth, height, width, pixel format, bounding
        /// box, voxel bytes. The header carries a size of 0 and no payload.
        /// </summary>
        public void Save(System.IO.Stream output) {
            System.IO.BinaryWriter bw = new System.IO.BinaryWriter(output);
            bw.Write(VoxelTag);
            bw.Write(0);
            bw.Write(DepthTag);
            bw.Write(4);
            bw.Write(this.Depth);
            bw.Write(HeightTag);
            bw.Write(4);
            bw.Write(this.Height);
            bw.Write(WidthTag);
            bw.Write(4);
            bw.Write(this.Width);
            bw.Write(PixelFormatTag);
            byte[] ascii = Encoding.ASCII.GetBytes(PixelFormat.ToString());
            bw.Write(ascii.Length);
            bw.Write(ascii);
            bw.Write(BoundingBoxTag);
            // 64 bytes: four doubles from each corner, lower-left first and then upper-right, each
            // copied as 32 raw bytes.
            bw.Write(8 * (4 + 4));
            ascii = new byte[64];
            Buffer.BlockCopy((double[])this.Box.LowerLeft, 0, ascii, 0, 32);
            Buffer.BlockCopy((double[])this.Box.UpperRight, 0, ascii, 32, 32);
            bw.Write(ascii);

            bw.Write(VoxelDataTag);
            bw.Write(LA.Length);
            bw.Write(LA);
        }

        
        /// <summary>
        /// Reads int32 tag and length pairs until Position reaches Length, so the stream must
        /// report both.
        /// </summary>
        public void Open(System.IO.Stream input) {
            System.IO.BinaryReader br = new System.IO.BinaryReader(input);
            int tag = br.ReadInt32();
            int size = br.ReadInt32();
            // A stream that does not start with the voxel header is ignored and leaves the object
            // unchanged.
            if (tag != VoxelTag) return;
            while (input.Position < input.Length) {
                tag = br.ReadInt32();
                size = br.ReadInt32();
                switch (tag) {

                    case DepthTag:
                        // Dimensions are set directly, without AllocateBuffer, and strides are
                        // recomputed after the loop; the voxel record supplies LA instead.
                        this.Depth = br.ReadInt32();
                        break;
                    case HeightTag:
                        this.Height = br.ReadInt32();
                        break;
                    case WidthTag:
                        this.Width = br.ReadInt32();
                        break;
                    case PixelFormatTag:
                        // The setter reallocates LA. This works only because Save writes the
                        // format before the voxel record, so the loaded voxel bytes replace the
                        // fresh buffer rather than being wiped by it.
                        this.PixelFormat = GetPixelFormat(Encoding.ASCII.GetString(br.ReadBytes(size)));
                        break;
                    case BoundingBoxTag:
                        byte[] p = br.ReadBytes(size);
                        // Accepts corners stored as three doubles each (48 bytes) or, otherwise,
                        // as four doubles each. The box is rebuilt from the centre and the size:
                        // corners (0,0,0) and (2,4,6) give centre (1,2,3) and size (2,4,6).
                        if(size/8 == 6){
                            double[] v = new double[3];
                            Buffer.BlockCopy(p, 0, v, 0, 8*3);
                            var p1 = new BrileDor.MathLib.HVector(v);
                            Buffer.BlockCopy(p, 24, v, 0, 8 * 3);
                            var p2 = new BrileDor.MathLib.HVector(v);
                            this.Box = new BrileDor.MathLib.BoundingBox(0.5*(p1+p2),p2-p1);
                        } else {
                             double[] v = new double[4];
                            Buffer.BlockCopy(p, 0, v, 0, 32);
                            var p1 = new BrileDor.MathLib.HVector(v);
                            Buffer.BlockCopy(p, 32, v, 0, 32);
                            var p2 = new BrileDor.MathLib.HVector(v);
                            this.Box = new BrileDor.MathLib.BoundingBox(0.5*(p1+p2),p2-p1);
                      }
                        break;
                    case VoxelDataTag:
                        LA = br.ReadBytes(size);
                        break;

                }

            }
            // The strides must be rebuilt here because the dimensions were loaded without
            // AllocateBuffer.
            this.sliceStride = this.Height * this.Width * this.bytePerVoxel;
            this.rowStride = this.Width * this.bytePerVoxel;
            NotifyReset();
        }

    }
}
