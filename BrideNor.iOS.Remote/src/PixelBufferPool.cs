using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CoreVideo;

namespace BrideNor.iOS.Remote
{
    public class PixelBufferPool : IDisposable
    {
        private List<CVPixelBuffer> BufferPool;
        private bool disposedValue;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PixelBufferPool()
        {
            BufferPool = new List<CVPixelBuffer>();
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void CopyPlane(IntPtr src, int bytesPerRowSrc, IntPtr dest, int bytesPerRowDest, int height)
        {
            int bytesToCopy = Math.Max(0, Math.Min(bytesPerRowSrc, bytesPerRowDest));
            byte[] row = new byte[bytesToCopy];
            int rowIndex = 0;
            while (rowIndex < height)
            {
                Marshal.Copy(src, row, 0, bytesToCopy);
                Marshal.Copy(row, 0, dest, bytesToCopy);
                src = src + bytesPerRowSrc;
                dest = dest + bytesPerRowDest;
                rowIndex = rowIndex + 1;
            }

            return;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        void Copy(CVPixelBuffer src, CVPixelBuffer dest)
        {
            if (src.PixelFormatType != dest.PixelFormatType)
            {
                throw new InvalidOperationException();
            }
            else
            {
                dest.Lock(CVPixelBufferLock.None);
                src.Lock(CVPixelBufferLock.None);
                if (src.IsPlanar)
                {
                    int plane = 0;
                    while (plane < src.PlaneCount)
                    {
                        this.CopyPlane(src.GetBaseAddress(plane), (int)src.GetBytesPerRowOfPlane(plane), dest.GetBaseAddress(plane), (int)dest.GetBytesPerRowOfPlane(plane), (int)src.GetHeightOfPlane(plane));
                        plane = plane + 1;
                    }
                }
                else
                {
                    this.CopyPlane(src.BaseAddress, (int)src.BytesPerRow, dest.BaseAddress, (int)dest.BytesPerRow, (int)src.Height);
                }

                src.Unlock(CVPixelBufferLock.None);
                dest.Unlock(CVPixelBufferLock.None);
            }

            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                this.disposedValue = true;
            }

            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            this.Dispose(true);
            return;
        }
    }
}
