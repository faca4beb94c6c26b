/*
 * Compresses and restores data with the LZMA coder. The byte layout is the coder properties, then
 * the uncompressed length as a long from BitConverter (machine byte order), then the encoded
 * stream. CompressBytes writes this layout and each UncompressBytes overload parses it back. The
 * file methods load a whole source file, call the byte methods and write the result; the Safe
 * variants add a temporary file. Coder exceptions become a null or false result.
 */
using System;
using System.IO;

namespace Swift.Lib
{
    public static class LzmaTool
    {
        /// <summary>
        /// Number of property bytes that decoders read before the length field. It has to match
        /// what WriteCoderProperties emits, or the length and data would be read from the wrong
        /// offsets.
        /// </summary>
        public static int PropertyBytes = 5;
        /// <summary>
        /// Width of the length field: BitConverter.GetBytes on a long yields 8 bytes, and ToInt64
        /// reads them back.
        /// </summary>
        public static int StreamSizeBytes = 8;

		#region LZMA压缩和解压缩文件的方法
		 //压缩文件有三种方式
        // --- - 1.由压缩流直接到压缩流
        //    - 2.由压缩流到压缩字节，然后进行`从字节到文件的复制`
        //  - - 3.由文件流得到文件字节，然后压缩字节得到压缩字节，然后`从字节到文件的复制`

        //复原文件有三种方式
        // --- - 1.由解压缩流直接到解压缩流
        //    - 2.由解压缩流到解压缩字节，然后进行`从字节到文件的复制`
        //  - - 3.由文件流得到文件字节，然后压缩字节得到解压缩字节，然后`从字节到文件的复制`

        public static bool SafeCompressFile(string srcFile, string dstFile)
        {
            // The result goes to dstFile plus ".tmp" first, so a failed compression leaves an
            // existing dstFile unchanged. The old file is deleted before the move because
            // File.Move throws when the destination exists.
            string tmpFile = dstFile + ".tmp";

            if (!CompressFile(srcFile, tmpFile))
            {
                return false;
            }

            if (File.Exists(dstFile))
            {
                File.Delete(dstFile);
            }

            File.Move(tmpFile, dstFile);

            return true;
        }

        public static bool SafeUncompressFile(string srcFile, string dstFile)
        {
            string tmpFile = dstFile + ".tmp";

            if (!UncompressFile(srcFile, tmpFile))
            {
                return false;
            }

            if (File.Exists(dstFile))
            {
                File.Delete(dstFile);
            }

            File.Move(tmpFile, dstFile);

            return true;
        }

        public static bool CompressFile(string srcFile, string dstFile)
        {
            if (!File.Exists(srcFile))
            {
                return false;
            }
            using FileStream fSrc = new FileStream(srcFile, FileMode.Open, FileAccess.Read);
            byte[] bytes = new byte[fSrc.Length];
            if (fSrc.Read(bytes, 0, (int)fSrc.Length) != fSrc.Length)
            {
                fSrc.Close();
                return false;
            }

            using FileStream fDst = new FileStream(dstFile, FileMode.Create, FileAccess.Write);
            byte[] result = CompressBytes(bytes);
            if (result == null)
            {
                fSrc.Close();
                fDst.Close();
                return false;
            }
            fDst.Write(result, 0, result.Length);
            fDst.Flush();

            fSrc.Close();
            fDst.Close();

            return true;
        }

        public static bool UncompressFile(string srcFile, string dstFile)
        {
            if (!File.Exists(srcFile))
            {
                return false;
            }

            using FileStream fSrc = new FileStream(srcFile, FileMode.Open, FileAccess.Read);
            byte[] bytes = new byte[fSrc.Length];
            if (fSrc.Read(bytes, 0, (int)fSrc.Length) != fSrc.Length)
            {
                fSrc.Close();
                return false;
            }

            using FileStream fDst = new FileStream(dstFile, FileMode.Create, FileAccess.Write);
            byte[] result = UncompressBytes(bytes);
            if (result == null)
            {
                fSrc.Close();
                fDst.Close();
                return false;
            }
            fDst.Write(result, 0, result.Length);
            fDst.Flush();

            fSrc.Close();
            fDst.Close();

            return true;
        }
		#endregion
		#region LZMA压缩和解压缩的核心方法

        /// <summary>
        /// Output is PropertyBytes + StreamSizeBytes (5 + 8 = 13) header bytes followed by the
        /// encoded data. For a 100-byte input, the header is the property bytes and then 100 as an
        /// 8-byte long. A null input returns null.
        /// </summary>
        public static byte[] CompressBytes(byte[] srcBytes)
        {
            if (srcBytes == null)
            {
                return null;
            }

            SevenZip.Compression.LZMA.Encoder encoder = new SevenZip.Compression.LZMA.Encoder();
            MemoryStream mStreamSrc = new MemoryStream(srcBytes);
            MemoryStream mStreamDst = new MemoryStream();
            //写入属性
            encoder.WriteCoderProperties(mStreamDst);
            //写入解压缩后的长度
            mStreamDst.Write(BitConverter.GetBytes(mStreamSrc.Length), 0, StreamSizeBytes);

            try
            {
                // Any exception thrown while encoding makes the method return null instead of a
                // partial array.
                encoder.Code(mStreamSrc, mStreamDst, mStreamSrc.Length, -1, null);
            }
            catch (Exception)
            {
                return null;
            }

            mStreamSrc.Close();

            return mStreamDst.ToArray();
        }

        /// <summary>
        /// 对一个byte[]指定范围的字节数组进行解压缩
        /// </summary>
        /// <param name="srcBytes"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <param name="destHeadLen">为什么还要预留一些空间呢？只是为了方便，这样上层需要组合头和数据的部分就可以一起使用Stream来做</param>
        /// <returns></returns>
        public static byte[] UncompressBytes(byte[] srcBytes, int offset, int count, int destHeadLen = 0)
        {
            // The window [offset, offset + count) must lie inside srcBytes and hold at least the
            // 13-byte header. For example, offset 10 and count 50 need a srcBytes.Length of at
            // least 60.
            if (srcBytes == null ||
                offset < 0 || 
                count < 0 || 
                srcBytes.Length < (offset + count) || 
                count < (PropertyBytes + StreamSizeBytes))
            {
                return null;
            }

            SevenZip.Compression.LZMA.Decoder decoder = new SevenZip.Compression.LZMA.Decoder();
            using (MemoryStream mStreamSrc = new MemoryStream(srcBytes, offset, count))
            {
                byte[] properbyte = new byte[PropertyBytes];
                mStreamSrc.Read(properbyte, 0, PropertyBytes); //压缩后的属性
                byte[] byteStreamSize = new byte[StreamSizeBytes];
                mStreamSrc.Read(byteStreamSize, 0, StreamSizeBytes); //压缩后的实际长度信息
                long streamSize = BitConverter.ToInt64(byteStreamSize, 0);

                // streamSize comes from the data, so it is checked before allocating. The result
                // array holds destHeadLen + streamSize bytes and must fit in an int; with
                // destHeadLen 16, the stored length may be at most int.MaxValue - 16.
                if (destHeadLen < 0 ||
                    streamSize < 0 ||
                    streamSize > (long)int.MaxValue - destHeadLen)
                {
                    return null;
                }

                //这里一次性进行预分配，减少了一次拷贝
                byte[] dstBytes = new byte[destHeadLen + streamSize];
                // The writable, fixed-size stream covers only the slice after the reserved head,
                // so the decoder writes straight into the returned array. With destHeadLen 4 and
                // streamSize 100, the result has 104 bytes, with data at indexes 4 to 103 and the
                // first 4 bytes left zero for the caller.
                using (MemoryStream mStreamDst = new MemoryStream(dstBytes, destHeadLen, (int)streamSize, true))  
                {
                    try
                    {
                        decoder.SetDecoderProperties(properbyte);
                        // The input size passed is count, the whole window including the header
                        // already consumed. The output size is the stored length.
                        decoder.Code(mStreamSrc, mStreamDst, mStreamSrc.Length, streamSize, null);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }

                return dstBytes;
            }
        }

        /// <summary>
        /// A call with three arguments binds to this overload rather than the one with a defaulted
        /// destHeadLen, since C# prefers the candidate that needs no default. Here the output grows
        /// as needed, and streamSize is not range-checked.
        /// </summary>
        public static byte[] UncompressBytes(byte[] srcBytes, int offset, int count)
        {
            //必须加上一个文件头长度的判断PropertyBytes + StreamSizeBytes
            if (srcBytes == null || 
                offset < 0 || 
                count < 0 || 
                srcBytes.Length < (offset + count) || 
                count < (PropertyBytes + StreamSizeBytes))
            {
                return null;
            }

            SevenZip.Compression.LZMA.Decoder decoder = new SevenZip.Compression.LZMA.Decoder();
            MemoryStream mStreamSrc = new MemoryStream(srcBytes, offset, count);
            MemoryStream mStreamDst = new MemoryStream();
            byte[] properbyte = new byte[PropertyBytes];
            mStreamSrc.Read(properbyte, 0, PropertyBytes); //压缩后的属性
            byte[] byteStreamSize = new byte[StreamSizeBytes];
            mStreamSrc.Read(byteStreamSize, 0, StreamSizeBytes); //压缩后的实际长度信息
            long streamSize = BitConverter.ToInt64(byteStreamSize, 0);

            try
            {
                decoder.SetDecoderProperties(properbyte);
                decoder.Code(mStreamSrc, mStreamDst, mStreamSrc.Length, streamSize, null);
            }
            catch (Exception)
            {
                return null;
            }

            mStreamSrc.Close();

            return mStreamDst.ToArray();
        }


        /// <summary>
        /// Decodes a complete buffer from index 0, requiring only that it hold the header. The
        /// output stream grows as decoding proceeds and is copied out by ToArray.
        /// </summary>
        public static byte[] UncompressBytes(byte[] srcBytes)
        {
            //必须加上一个文件头长度的判断PropertyBytes + StreamSizeBytes
            if (srcBytes == null || srcBytes.Length < (PropertyBytes + StreamSizeBytes) )
            {
                return null;
            }

            SevenZip.Compression.LZMA.Decoder decoder = new SevenZip.Compression.LZMA.Decoder();
            MemoryStream mStreamSrc = new MemoryStream(srcBytes);
            MemoryStream mStreamDst = new MemoryStream();
            byte[] properbyte = new byte[PropertyBytes];
            mStreamSrc.Read(properbyte, 0, PropertyBytes); //压缩后的属性
            byte[] byteStreamSize = new byte[StreamSizeBytes];
            mStreamSrc.Read(byteStreamSize, 0, StreamSizeBytes); //压缩后的实际长度信息
            long streamSize = BitConverter.ToInt64(byteStreamSize, 0);

            try
            {
                decoder.SetDecoderProperties(properbyte);
                decoder.Code(mStreamSrc, mStreamDst, mStreamSrc.Length, streamSize, null);
            }
            catch (Exception)
            {
                return null;
            }

            mStreamSrc.Close();

            return mStreamDst.ToArray();
        }

        #endregion
    }
}
