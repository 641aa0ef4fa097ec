/*
 * Reads a binary 3DS stream into meshes by walking its nested chunks, each an id word followed by
 * a 32-bit length that includes the 6 header bytes. Load checks the leading id against MAIN3DS and
 * hands off to ReadMainChunk. That method descends through ReadEditChunk, ReadNamedObject and
 * ReadNTriObject to the point and face arrays, and every other chunk is skipped by seeking past
 * its length. Point arrays fill a shared vertexBuffer, and ReadFaceArray adds each face both to
 * the combined triResult and to the mesh of the named object being read. ReadMainChunk closes the
 * combined mesh and returns it.
 */
using System.Collections.Generic;
using System.IO;


using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;

namespace BrileDor.Geometry.DataAccess
{
    class ThreeDsLoader
    {
        #region Properties
        /// <summary>
        /// Id expected in the first two bytes of the stream.
        /// </summary>
        static public ushort MAIN3DS { get { return 0x4D4D; } }

        private float masterScale = 1.0f;
        /// <summary>
        /// Collects one mesh per named object; Load returns the combined triResult, not this
        /// collection.
        /// </summary>
        ICollection<IMesh> triModels = new List<IMesh>();
        Stream stream;
        System.IO.BinaryReader reader;
        ushort numOfVertex;
        ushort numOfTriangle;
        /// <summary>
        /// Overwritten by each point array, so a face array indexes the vertices of the most recent
        /// point array read.
        /// </summary>
        HVector[] vertexBuffer;
        ushort[] indexArray;
        #endregion

        #region Constructors
        private IMesh triResult;
        private IMesh current;
        #endregion

        #region Methods
        public ThreeDsLoader(Stream input, System.IO.BinaryReader reader)
        {
            stream = input;
            this.reader = reader;
            triResult = MeshFactory.MakeMesh(new BoundingBox(), 0);
        }

        public IMesh ReadMainChunk()
        {
            // The id has already been read, so the chunk ends length − 2 bytes past the current
            // position; e.g. a length of 100 read at position 2 gives an end of 100.
            long end = reader.BaseStream.Position;
            end += reader.ReadUInt32() - 2;
            ushort id;
            do
            {
                id = reader.ReadUInt16();
                switch (id)
                {
                    case 0x3D3D:
                        ReadEditChunk();
                        break;
                    // Consumes the two 32-bit values after the id without using them.
                    case 0x0002:
                        reader.ReadUInt32(); //version
                        reader.ReadInt32(); //unit
                        break;
                    case 0xB000:
                        ReadKeyFrameChunk();
                        break;
                    default:
                        uint size = reader.ReadUInt32();
                        // After the id and length are read, 6 bytes of the chunk lie behind the
                        // cursor, so seeking size − 6 reaches the chunk's end.
                        reader.BaseStream.Position += (size - 2u - 4u);
                        break;
                }
            } while (reader.BaseStream.Position < end);
            triResult.Close();
            return triResult;
        }

        private void ReadEditChunk()
        {
            long end = reader.BaseStream.Position;
            end += reader.ReadUInt32() - 2;
            ushort id;
            do
            {
                id = reader.ReadUInt16();
                switch (id)
                {
                    // Reads the 32-bit value after the id, then stores the float that follows as
                    // masterScale.
                    case 0x0100:
                        reader.ReadUInt32(); //one unit
                        masterScale = reader.ReadSingle();
                        break;
                    case 0x4000:
                        ReadNamedObject();
                        break;
                    case 0x3D3E:
                    // Both ids, like any unknown id, fall through to the default skip.
                    case 0xAFFF:
                        //material
                    default:
                        uint size = reader.ReadUInt32();
                        reader.BaseStream.Position += (size - 2u - 4u);
                        break;
                }
            } while (reader.BaseStream.Position < end);
        }

        private void ReadNamedObject()
        {
            long end = reader.BaseStream.Position;
            end += reader.ReadUInt32() - 2;

            // Each named object gets its own mesh, added to triModels before its contents are
            // read.
            current = MeshFactory.MakeMesh(new BoundingBox(), 0);
            triModels.Add(current);

            // The name is read one character at a time until a zero character or the chunk's end,
            // and is not kept.
            string objName = string.Empty;
            do
            {
                char c = reader.ReadChar();
                if (c == 0) break;
                objName += c;
            } while (reader.BaseStream.Position < end);
            ushort id;
            do
            {
                id = reader.ReadUInt16();
                // Only the sub-chunk handled by ReadNTriObject is parsed; all others are skipped
                // by length.
                if (id == 0x4100)
                {
                    ReadNTriObject();
                }
                else
                {
                    uint size = reader.ReadUInt32();
                    reader.BaseStream.Position += (size - 2u - 4u);
                }
            }
            while (reader.BaseStream.Position < end);
        }

        private void ReadNTriObject()
        {
            long end = reader.BaseStream.Position;
            end += reader.ReadUInt32() - 2;
            ushort id;
            do
            {
                id = reader.ReadUInt16();
                switch (id)
                {
                    case 0x4110: // point array
                        // Skips this chunk's length, then reads a 16-bit vertex count and three
                        // floats per vertex.
                        reader.ReadUInt32(); // size is useless;
                        numOfVertex = reader.ReadUInt16();
                        vertexBuffer = new HVector[numOfVertex];
                        for (int i = 0; i < numOfVertex; i++)
                        {
                            vertexBuffer[i].X = reader.ReadSingle();
                            vertexBuffer[i].Y = reader.ReadSingle();
                            vertexBuffer[i].Z = reader.ReadSingle();
                        }
                        break;
                    case 0x4160: // local coordinate system, skipped
                        {
                            uint size = reader.ReadUInt32();
                            reader.BaseStream.Position += (size - 2u - 4u);
                            break;
                        }
                    case 0x4120: // Face array
                        ReadFaceArray();
                        break;
                    default:
                        {
                            uint size = reader.ReadUInt32();
                            reader.BaseStream.Position += (size - 2u - 4u);
                            break;
                        }
                }
            }
            while (reader.BaseStream.Position < end);
        }

        private void ReadFaceArray()
        {
            long end = reader.BaseStream.Position;
            end += reader.ReadUInt32() - 2;
            // Each face is three 16-bit vertex indices followed by two more bytes, which are
            // skipped.
            numOfTriangle = reader.ReadUInt16();
            indexArray = new ushort[3 * numOfTriangle];
            for (int i = 0; i < numOfTriangle; i++)
            {
                ushort one = reader.ReadUInt16();
                ushort two = reader.ReadUInt16();
                ushort three = reader.ReadUInt16();
                // A face read before any point array, or one that points past it, stops the load
                // with FileLoadException.
                if (vertexBuffer == null || one >= vertexBuffer.Length || two >= vertexBuffer.Length || three >= vertexBuffer.Length)
                    throw new System.IO.FileLoadException("Face index out of range");
                // The same triangle goes into both the combined mesh and the current object's
                // mesh.
                triResult.AddTriangle(vertexBuffer[one], vertexBuffer[two], vertexBuffer[three]);
                current.AddTriangle(vertexBuffer[one], vertexBuffer[two], vertexBuffer[three]);
                reader.BaseStream.Position += 2;
            }
            // Any sub-chunks after the face list are skipped up to this chunk's end.
            while (reader.BaseStream.Position < end)
            {
                ushort id = reader.ReadUInt16();
                uint size1 = reader.ReadUInt32();
                reader.BaseStream.Position += (size1 - 2u - 4u);

            }
            return;
        }

        /// <summary>
        /// The keyframe section is walked only to skip each of its sub-chunks.
        /// </summary>
        private void ReadKeyFrameChunk()
        {
            long end = reader.BaseStream.Position;
            end += reader.ReadUInt32() - 2;
            ushort id;
            do
            {
                id = reader.ReadUInt16();
                uint size = reader.ReadUInt32();
                reader.BaseStream.Position += (size - 2u - 4u);
            } while (reader.BaseStream.Position < end);
        }

        /// <summary>
        /// The reader must sit at the start of the file; any other first id throws
        /// FileLoadException.
        /// </summary>
        public IMesh Load()
        {
            ushort tmp = reader.ReadUInt16();
            if (tmp == MAIN3DS)
                return ReadMainChunk();
            else
                throw new System.IO.FileLoadException("Not 3ds file");
        }
        #endregion
    }
}
