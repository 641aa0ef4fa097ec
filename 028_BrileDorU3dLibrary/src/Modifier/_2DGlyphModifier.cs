/*
 * Parses and writes a 2D glyph modifier: after the shared header comes a counted list of drawing
 * commands, each a type code followed by zero, two or six floats, then a 16-float transform. Read
 * turns each code into one of nine private command subclasses, whose own Read pulls its
 * coordinates. WriteContent maps each command back to its code by looking up its type in
 * CommandTypes before writing the coordinates. The subclass set, the switch codes and the
 * CommandTypes order must therefore stay in step for a written block to read back the same.
 */
using System.Collections.Generic;
using System.Text;
using BrileDor.MathLib;
using BrileDor.U3dLibrary.IO;

namespace BrileDor.U3dLibrary.Modifier
{
    public class _2DGlyphModifier : U3dBlock
    {
        /// <summary>
        /// Base command with no payload; its Read consumes nothing. Command kinds without
        /// coordinates inherit it unchanged, and subclasses call it after reading their own floats.
        /// </summary>
        public class GlyphCommand
        {
            public GlyphCommand()
            { }

            public virtual void Read(IBitStreamRead reader)
            { }
        }

        private class EndGlyphCommand : GlyphCommand
        {
            public float OffsetX { get; private set; }
            public float OffsetY { get; private set; }

            public override void Read(IBitStreamRead reader)
            {
                OffsetX = reader.ReadF32();
                OffsetY = reader.ReadF32();

                base.Read(reader);
            }
        }

        private class EndGlyphStringCommand : GlyphCommand
        {
            public EndGlyphStringCommand()
            { }
        }

        private class EndPathCommand : GlyphCommand
        {
            public EndPathCommand()
            { }
        }

        private class StartGlyphStringCommand : GlyphCommand
        {
            public StartGlyphStringCommand()
            { }
        }

        private class StartPathCommand : GlyphCommand
        {
            public StartPathCommand()
            { }
        }

        private class CurveToCommand : GlyphCommand
        {
            public float Ctrl1X { get; private set; }
            public float Ctrl1Y { get; private set; }
            public float Ctrl2X { get; private set; }
            public float Ctrl2Y { get; private set; }
            public float EndPtX { get; private set; }
            public float EndPtY { get; private set; }

            public override void Read(IBitStreamRead reader)
            {
                Ctrl1X = reader.ReadF32();
                Ctrl1Y = reader.ReadF32();
                Ctrl2X = reader.ReadF32();
                Ctrl2Y = reader.ReadF32();
                EndPtX = reader.ReadF32();
                EndPtY = reader.ReadF32();

                base.Read(reader);
            }
        }

        private class LineToCommand : GlyphCommand
        {
            public float LineToX { get; private set; }
            public float LineToY { get; private set; }

            public override void Read(IBitStreamRead reader)
            {
                LineToX = reader.ReadF32();
                LineToY = reader.ReadF32();

                base.Read(reader);
            }
        }

        private class MoveToCommand : GlyphCommand
        {
            public float MoveToX { get; private set; }
            public float MoveToY { get; private set; }

            public override void Read(IBitStreamRead reader)
            {
                MoveToX = reader.ReadF32();
                MoveToY = reader.ReadF32();

                base.Read(reader);
            }
        }

        private class StartGlyphCommand : GlyphCommand
        {
            public StartGlyphCommand()
            { }
        }

        public _2DGlyphModifier(IBitStreamRead reader, Encoding encoding)
            : base(Constants._2DGlyphModifier)
        {
            Read(reader, encoding);
        }

        public uint GlyphCommandCount { get; private set; }
        public IList<GlyphCommand> GlyphCommandList { get; } = new List<GlyphCommand>();

        public XForm Transform { get; private set; }

        public override void Read(IBitStreamRead reader, Encoding encoding)
        {
            Name = reader.GetText(encoding);
            ChainIndex = reader.ReadU32();
            Attributes = reader.ReadU32();

            GlyphCommandCount = reader.ReadU32();
            for (uint i = 0; i < GlyphCommandCount; ++i)
            {
                // Starts as the plain base command, which stays in place for a code outside 0 to
                // 8. Such an entry reads no floats, so the next value is taken as the following
                // command's code.
                GlyphCommand cmd = new GlyphCommand();
                switch (reader.ReadU32())
                {
                    case 0:
                        cmd = new StartGlyphStringCommand();
                        break;

                    case 1:
                        cmd = new StartGlyphCommand();
                        break;

                    case 2:
                        cmd = new StartPathCommand();
                        break;

                    case 3:
                        cmd = new MoveToCommand();
                        break;

                    case 4:
                        cmd = new LineToCommand();
                        break;

                    case 5:
                        cmd = new CurveToCommand();
                        break;

                    case 6:
                        cmd = new EndPathCommand();
                        break;

                    case 7:
                        cmd = new EndGlyphCommand();
                        break;

                    case 8:
                        cmd = new EndGlyphStringCommand();
                        break;
                }
                // Virtual dispatch picks the subclass's Read: for example, code 5 gives
                // CurveToCommand and consumes six floats, while code 0 consumes none.
                cmd.Read(reader);
                AddCommand(cmd);
            }

            Transform = new XForm();
            // Fills the matrix with first index i % 4 and second index i / 4, so i = 0..3 go to
            // [0..3, 0], i = 5 goes to [1, 1] and i = 15 to [3, 3]. WriteContent walks the same
            // order.
            for (uint i = 0; i < 16; ++i)
            {
                Transform[i % 4, i / 4] = reader.ReadF32();
            }
        }

        private void AddCommand(GlyphCommand command)
        {
            GlyphCommandList.Add(command);
        }

        /// <summary>
        /// A command's position in this array is its type code, matching the cases in Read: index 0
        /// is StartGlyphStringCommand and index 8 is EndGlyphStringCommand.
        /// </summary>
        static readonly System.Type[] CommandTypes =
        {
            typeof(StartGlyphStringCommand), typeof(StartGlyphCommand), typeof(StartPathCommand), typeof(MoveToCommand),
            typeof(LineToCommand), typeof(CurveToCommand), typeof(EndPathCommand), typeof(EndGlyphCommand), typeof(EndGlyphStringCommand)
        };

        /// <summary>
        /// Writes each command's type code and coordinates in the order Read takes them.
        /// </summary>
        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding)
        {
            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32(ChainIndex);
            bitWriter.WriteU32(Attributes);
            // Uses the list's length rather than GlyphCommandCount, so the written count always
            // matches the entries that follow.
            bitWriter.WriteU32((uint)GlyphCommandList.Count);
            foreach (var cmd in GlyphCommandList)
            {
                bitWriter.WriteU32((uint)System.Array.IndexOf(CommandTypes, cmd.GetType()));
                // Picks the floats by concrete type in the order each subclass's Read takes them.
                // For example, a CurveToCommand yields control point 1, control point 2 and the
                // end point as six values, while kinds without coordinates yield an empty array
                // and write nothing after their code.
                var values = cmd is MoveToCommand m ? new[] { m.MoveToX, m.MoveToY }
                    : cmd is LineToCommand l ? new[] { l.LineToX, l.LineToY }
                    : cmd is CurveToCommand c ? new[] { c.Ctrl1X, c.Ctrl1Y, c.Ctrl2X, c.Ctrl2Y, c.EndPtX, c.EndPtY }
                    : cmd is EndGlyphCommand e ? new[] { e.OffsetX, e.OffsetY } : new float[0];
                foreach (var v in values) bitWriter.WriteF32(v);
            }
            // Written as 32-bit floats, the width Read takes them in, and in the same index order
            // as Read.
            for (uint i = 0; i < 16; ++i) bitWriter.WriteF32((float)Transform[i % 4, i / 4]);
        }
    }
}
