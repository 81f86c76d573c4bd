/*
 * Wraps a Win32 device handle so callers can open a device path, position the file pointer and
 * read raw bytes. Read and Seek need a handle from open or the handle constructor first. Each
 * checks the handle, calls ReadFile or SetFilePointerEx, logs the last Win32 error on failure and
 * returns the success flag. Dispose and the finalizer share one close path.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace DiskUtility.DiskManager
{
    public class Base : IDisposable
    {
        /// <summary>
        /// Null until open or the handle constructor supplies one; set back to null once a valid
        /// handle is closed.
        /// </summary>
        protected SafeFileHandle m_handle;

        public Base(SafeFileHandle hDevice)
        {
            m_handle = hDevice;
        }

        public Base()
        {
            m_handle = null;
        }

        /// <summary>
        /// open the handle of target device by device path
        /// </summary>
        public bool open(string devicePath)
        {
            // A handle from an earlier open is closed first.
            Dispose();
            m_handle = DiskControl.OpenHandle(devicePath);
            if (m_handle.IsInvalid)
            {
                Common.Log.LogHelper.ErrorInfo(string.Format("open handle failed, device path is {0}.", devicePath));
                return false;
            }

            return true;
        }

        public bool Read(byte[] data, uint sizeToRead, out uint sizeRead)
        {
            sizeRead = 0;

            if (m_handle.IsInvalid)
            {
                Common.Log.LogHelper.ErrorInfo(string.Format("read failed, the reason is the invalid handle."));
                return false;
            }

            // Passing IntPtr.Zero as the overlapped argument makes this a synchronous read from
            // the current file pointer, which Seek positions.
            bool isSuccess = Win32.Api.ReadFile(m_handle, data, sizeToRead, out sizeRead, IntPtr.Zero);
            if (!isSuccess)
            {
                string msg = string.Format("ReadFile failed, error={0}", Marshal.GetLastWin32Error());
                Common.Log.LogHelper.ErrorInfo(msg);
            }

            return isSuccess;
        }

        public bool Seek(long offset)
        {
            if (m_handle.IsInvalid)
            {
                Common.Log.LogHelper.ErrorInfo(string.Format("seek failed, the reason is the invalid handle."));
                return false;
            }

            long newOffset;
            // Move method 0 (FILE_BEGIN) counts offset from the start, so Seek(512) puts the next
            // Read at byte 512; newOffset is discarded.
            bool isSuccess = Win32.Api.SetFilePointerEx(m_handle, offset, out newOffset, 0u);
            if (!isSuccess)
            {
                string msg = string.Format("SetFilePointerEx failed, error={0}", Marshal.GetLastWin32Error());
                Common.Log.LogHelper.ErrorInfo(msg);
            }

            return isSuccess;
        }

        public void Dispose()
        {
            // Nulling the field after Close makes a later call, such as the finalizer's after an
            // explicit Dispose, skip closing.
            if (m_handle != null && !m_handle.IsInvalid)
            {
                Common.Log.LogHelper.LogInfo(string.Format("Close handle {0} successfully.", m_handle));
                m_handle.Close();
                m_handle = null;
            }
        }

        ~Base()
        {
            Dispose();
        }
    }
}
