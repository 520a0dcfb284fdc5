using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace Proxy.Mono.Utility.PrxCom
{
    /// <summary>
    /// Record made of fields, each with an ID and size prefix followed by its data.
    /// </summary>
    public class Record
    {
        /// <summary>
        /// Field prefix size is 4 bytes.
        /// First 2 bytes are the field ID, last 2 bytes are the field length in bytes.
        /// </summary>
        public const UInt32 SIZEOF_FIELD_PREFIX = 4;
        /// <summary>
        /// Size of ulong.
        /// </summary>
        public const UInt32 SIZEOF_ULONG = 8;
        /// <summary>
        /// Size of uint.
        /// </summary>
        public const UInt32 SIZEOF_UINT = 4;

        /// <summary>
        /// Defaults.
        /// </summary>
        public Record()
        {
            this.m_pData = new byte[0];
        }

        /// <summary>
        /// New instance from data.
        /// </summary>
        /// <param name="pData">Record data.</param>
        public Record(byte[] pData)
        {
            this.m_pData = new byte[pData.Length];
            System.Array.Copy(pData, this.m_pData, pData.Length);
        }

        /// <summary>
        /// Copy the data record from another record.
        /// </summary>
        /// <param name="r">Record containing data to copy.</param>
        public Record(Record r)
        {
            if (r != null)
            {
                this.m_pData = (byte[])r.m_pData.Clone();
            }
            else
            {
                this.m_pData = new byte[0];
            }
        }

        /// <summary>
        /// Set record data.
        /// </summary>
        /// <param name="pData">New record data.</param>
        public void SetRecordData(byte[] pData)
        {
            this.SetRecordData(
                pData,
                0,
                pData == null ? 0 : pData.Length
                );
        }

        /// <summary>
        /// Set Record data.
        /// </summary>
        /// <param name="pData">New record data.</param>
        /// <param name="nOffset">Offset of new record data in pData.</param>
        /// <param name="nSize">Size of new record data.</param>
        public void SetRecordData(
            byte[] pData,
            int nOffset,
            int nSize
            )
        {
            this.m_pData = new byte[nSize];
            this.reader = null;
            this.writer = null;
            this.stream = null;
            if (nSize > 0)
            {
                System.Array.Copy(pData, nOffset, this.m_pData, 0, nSize);
            }
        }

        /// <summary>
        /// The record data.
        /// </summary>
        public byte[] Data
        {
            get
            {
                return this.m_pData;
            }
        }

        /// <summary>
        /// Reset the record to its empty state.
        /// </summary>
        public void Reset()
        {
            this.m_pData = new byte[0];
            this.reader = null;
            this.writer = null;
            this.stream = null;
        }

        /// <summary>
        /// Determine if a field is present in the record.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <returns>True if field is present</returns>
        public bool IsFieldPresent(UInt32 nID)
        {
            return this.GetFieldPrefix(nID) != null;
        }

        /// <summary>
        /// Get the number of fields in the record.
        /// </summary>
        /// <returns>Number of fields in the record.</returns>
        public UInt32 GetNumFields()
        {
            int nNext = 0;
            UInt32 c = 0;
            UInt32 nID;
            int pOffset;
            UInt32 nSize;
            while (this.NextField(ref nNext, out nID, out pOffset, out nSize))
            {
                ++c;
            }

            return c;
        }

        /// <summary>
        /// Get a field.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="pData">Returned field data.</param>
        /// <returns>True if the field was found.</returns>
        public bool GetField(
            UInt32 nID,
            out byte[] pData
            )
        {
            pData = null;

            UInt32 nSize;
            int nOffset = this.GetFieldInfo(nID, out nSize);
            if (nOffset < 0)
            {
                return false;
            }

            pData = new byte[nSize];
            System.Array.Copy(this.m_pData, nOffset, pData, 0, (int)nSize);
            return true;
        }

        /// <summary>
        /// Get a field.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="n">Integer to receive the field value.</param>
        /// <returns>True if the field was found.</returns>
        public bool GetField(
            UInt32 nID,
            out UInt32 n
            )
        {
            n = 0;

            UInt32 nSize;
            int nOffset = this.GetFieldInfo(nID, out nSize);
            if (nOffset < 0 || nSize != SIZEOF_UINT)
            {
                return false;
            }

            this.Stream.Seek(nOffset, SeekOrigin.Begin);
            n = this.Reader.ReadUInt32();
            return true;
        }

        /// <summary>
        /// Get a 32-bit, signed integer field from the record.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="n">Value of the field on success.</param>
        /// <returns>True on success.</returns>
        public bool GetField(UInt32 nID, out int n)
        {
            n = 0;
            UInt32 n2 = 0;
            bool b = this.GetField(nID, out n2);
            if (b)
            {
                n = (int)n2;
            }
            return b;
        }

        /// <summary>
        /// Get a bool from the record.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="b">Value of the bool on success.</param>
        /// <returns>True on success.</returns>
        public bool GetField(UInt32 nID, out bool b)
        {
            b = false;
            UInt32 n2 = 0;
            bool bRetVal = this.GetField(nID, out n2);
            if (bRetVal)
            {
                b = n2 != 0;
            }
            return bRetVal;
        }

        /// <summary>
        /// Get a field.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="ft">FILETIME value to receive value.</param>
        /// <returns>True if the field was found.</returns>
        public bool GetField(
            UInt32 nID,
            out UInt64 ft
            )
        {
            ft = 0;

            UInt32 nSize;
            int nOffset = this.GetFieldInfo(nID, out nSize);
            if (nOffset < 0 || nSize != SIZEOF_ULONG)
            {
                return false;
            }

            this.Stream.Seek(nOffset, SeekOrigin.Begin);
            ft = this.Reader.ReadUInt64();
            return true;
        }

        /// <summary>
        /// Get a field into a Record object.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="rec">Record object to receive value.</param>
        /// <returns>True if the field was found.</returns>
        public bool GetField(
            UInt32 nID,
            out Record rec
            )
        {
            rec = null;

            UInt32 nSize;
            int nOffset = this.GetFieldInfo(nID, out nSize);
            if (nOffset < 0)
            {
                return false;
            }

            rec = new Record();
            rec.SetRecordData(
                this.m_pData,
                nOffset,
                (int)nSize
                );
            return true;
        }

        /// <summary>
        /// Get a field.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="s">Object to receive the UTF-8 decoded string value.</param>
        /// <returns>True if the field was found.</returns>
        public bool GetField(
            UInt32 nID,
            out string s
            )
        {
            s = null;

            UInt32 nSize;
            int nOffset = this.GetFieldInfo(nID, out nSize);
            if (nOffset < 0)
            {
                return false;
            }

            s = Encoding.UTF8.GetString(this.m_pData, nOffset, (int)nSize);
            return true;
        }

        /// <summary>
        /// Get field info.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="nSize">Resulting field's data size.</param>
        /// <returns>If successful, will return the offset of the field's data.</returns>
        public int GetFieldInfo(
            UInt32 nID,
            out UInt32 nSize
            )
        {
            nSize = 0;
            FieldPrefix pTag = this.GetFieldPrefix(nID);
            if (pTag != null)
            {
                nSize = pTag.nSize;
                return pTag.nOffset + 4;
            }
            return -1;
        }

        /// <summary>
        /// Get next field in a record.
        /// </summary>
        /// <param name="nNext">Must initialize to 0 for first call.  Pass through subsequent calls.</param>
        /// <param name="nID">Next field ID.</param>
        /// <param name="pDataOffset">Field data offset within the record.</param>
        /// <param name="nSize">Field data size.</param>
        /// <returns>True if retrieving the next field was successful, else false if done.</returns>
        public bool NextField(
            ref int nNext,
            out UInt32 nID,
            out int pDataOffset,
            out UInt32 nSize
            )
        {
            nID = 0;
            pDataOffset = -1;
            nSize = 0;

            //check boundary condition
            if (nNext + 4 > this.m_pData.Length)
            {
                return false;
            }

            this.Stream.Seek(nNext, SeekOrigin.Begin);
            nID = (UInt32)this.Reader.ReadUInt16();
            nSize = (UInt32)this.Reader.ReadUInt16();

            pDataOffset = nNext + 4;
            nNext = nNext + 4 + (int)nSize;

            return true;
        }

        /// <summary>
        /// Resize record buffer.
        /// </summary>
        /// <param name="nNewLength">New buffer length.</param>
        private void Realloc(int nNewLength)
        {
            System.Array.Resize(ref this.m_pData, nNewLength);
            this.writer = null;
            this.reader = null;
            this.stream = null;
        }

        /// <summary>
        /// Add a field to the record.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="pData">Field data.</param>
        public void AddField(
            UInt32 nID,
            byte[] pData
            )
        {
            if (pData.Length > UInt16.MaxValue)
            {
                throw new ArgumentException("Field data exceeds the maximum field length.", "pData");
            }
            int nOffset = this.m_pData.Length;
            int nNewLength =
                this.m_pData.Length +
                pData.Length +
                4   // size of field prefix
            ;

            this.Realloc(nNewLength);
            this.Stream.Seek(nOffset, SeekOrigin.Begin);
            this.Writer.Write((UInt16)(nID));
            this.Writer.Write((UInt16)pData.Length);
            this.Writer.Write(pData);
        }

        /// <summary>
        /// Add a field to the record.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="s">String value of the field, stored as UTF-8.</param>
        public void AddField(
            UInt32 nID,
            string s
            )
        {
            if (s != null)
            {
                this.AddField(nID, UTF8Encoding.UTF8.GetBytes(s));
            }
            else
            {
                this.AddField(nID, new byte[0]);
            }
        }

        /// <summary>
        /// Add a 32-bit, signed integer field to the record.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="n">Field value.</param>
        public void AddField(UInt32 nID, int n)
        {
            this.AddField(nID, BitConverter.GetBytes(n));
        }

        /// <summary>
        /// Add a bool field to the record.  The value will be stored as a 4 byte: 0 for false, -1 for true.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="b">Field value.</param>
        public void AddField(UInt32 nID, bool b)
        {
            int n = b ? -1 : 0;
            this.AddField(nID, BitConverter.GetBytes(n));
        }

        /// <summary>
        /// Add a 32-bit, unsigned integer field to the record.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="n">Integer value of the field.</param>
        public void AddField(
            UInt32 nID,
            UInt32 n
            )
        {
            this.AddField(nID, BitConverter.GetBytes(n));
        }

        /// <summary>
        /// Add an unsigned, 64-bit integer field (FILETIME) to the record.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="ft">UInt64 field value.</param>
        public void AddField(
            UInt32 nID,
            UInt64 ft
            )
        {
            this.AddField(nID, BitConverter.GetBytes(ft));
        }

        /// <summary>
        /// Add a record field to the record.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="r">Record object containing data to write.</param>
        public void AddField(
            UInt32 nID,
            Record r
            )
        {
            this.AddField(nID, r.Data);
        }

        /// <summary>
        /// Delete a field from the record.  Does nothing if the field does not exist.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        public void DeleteField(UInt32 nID)
        {
            FieldPrefix pTag = this.GetFieldPrefix(nID);
            if (pTag == null) return;

            int nFieldSize = (int)pTag.nSize + 4;      //add size of FieldPrefix
            int nFieldOffset = pTag.nOffset;
            int nRhsSize = this.m_pData.Length - nFieldOffset - nFieldSize;

            //move the right-hand side of buffer
            if (nRhsSize > 0)
            {
                System.Array.Copy(
                    this.m_pData,
                    nFieldOffset + nFieldSize,
                    this.m_pData,
                    nFieldOffset,
                    nRhsSize
                    );
            }
            //resize the buffer
            this.Realloc(nFieldOffset + nRhsSize);
        }

        /// <summary>
        /// Set a field in the record.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="pData">Field data.</param>
        public void SetField(
            UInt32 nID,
            byte[] pData
            )
        {
            this.DeleteField(nID);
            this.AddField(nID, pData);
        }

        /// <summary>
        /// Set a field in the record.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="s">Field data that is a string value.</param>
        public void SetField(
            UInt32 nID,
            string s
            )
        {
            this.DeleteField(nID);
            this.AddField(nID, s);
        }

        /// <summary>
        /// Set a field in the record.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="n">Field data that is a 32-bit signed integer value.</param>
        public void SetField(UInt32 nID, int n)
        {
            this.DeleteField(nID);
            this.AddField(nID, n);
        }

        /// <summary>
        /// Set a field in the record.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="b">Field data.</param>
        public void SetField(UInt32 nID, bool b)
        {
            this.DeleteField(nID);
            this.AddField(nID, b);
        }

        /// <summary>
        /// Set a field in the record.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="n">Field data that is a 32-bit integer value.</param>
        public void SetField(
            UInt32 nID,
            UInt32 n
            )
        {
            this.DeleteField(nID);
            this.AddField(nID, n);
        }

        /// <summary>
        /// Set a field in the record.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="ft">Field data that is a FILETIME value.</param>
        public void SetField(
            UInt32 nID,
            UInt64 ft
            )
        {
            this.DeleteField(nID);
            this.AddField(nID, ft);
        }

        /// <summary>
        /// Set a field in the record.
        /// </summary>
        /// <param name="nID">Field ID.</param>
        /// <param name="r">Field data that is a Record object.</param>
        public void SetField(
            UInt32 nID,
            Record r
            )
        {
            this.DeleteField(nID);
            this.AddField(nID, r);
        }

        /// <summary>
        /// Field prefix, contains 4-byte prefix for a values data in the record.
        /// </summary>
        private class FieldPrefix
        {
            /// <summary>
            /// Offset in the record where the prefix begins.
            /// </summary>
            public int nOffset;
            /// <summary>
            /// Field ID.
            /// </summary>
            public UInt32 nID;
            /// <summary>
            /// Size of field's data.
            /// </summary>
            public UInt32 nSize;
        }

        /// <summary>
        /// Seek for a field with the specifed ID in the record.
        /// </summary>
        /// <param name="nID">Field ID of the prefix to find.</param>
        /// <returns>Returns the field prefix or null if the field ID wasn't found.</returns>
        private FieldPrefix GetFieldPrefix(UInt32 nID)
        {
            int nNextOffset = 0;
            FieldPrefix pTag = new FieldPrefix();

            this.Stream.Seek(0, SeekOrigin.Begin);

            while (nNextOffset < this.m_pData.Length)
            {
                pTag.nOffset = nNextOffset;
                //extract and parse prefix
                pTag.nID = this.Reader.ReadUInt16();
                pTag.nSize = this.Reader.ReadUInt16();
                //check if this is the ID we want
                if (pTag.nID == nID)
                {
                    return pTag;
                }
                //move to next tag
                nNextOffset += (int)pTag.nSize + 4;
                this.Stream.Seek(nNextOffset, SeekOrigin.Begin);
            }
            return null;
        }

        /// <summary>
        /// Memory stream.
        /// </summary>
        private MemoryStream Stream
        {
            get
            {
                if (this.stream == null)
                {
                    this.stream = new MemoryStream(this.m_pData);
                }
                return this.stream;
            }
        }
        /// <summary>
        /// Binary reader.
        /// </summary>
        private BinaryReader Reader
        {
            get
            {
                if (this.reader == null)
                {
                    this.reader = new BinaryReader(this.Stream);
                }
                return this.reader;
            }
        }
        /// <summary>
        /// Binary writer.
        /// </summary>
        private BinaryWriter Writer
        {
            get
            {
                if (this.writer == null)
                {
                    this.writer = new BinaryWriter(this.Stream);
                }
                return this.writer;
            }
        }

        /// <summary>
        /// The record data.
        /// </summary>
        private byte[] m_pData;
        private MemoryStream stream;
        private BinaryReader reader;
        private BinaryWriter writer;
    }
}
