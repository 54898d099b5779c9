/*
 * Opens a HID device file for overlapped I/O, reads its report sizes and runs a background loop
 * that hands each input report to overridable handlers. It also gets and sets feature reports and
 * enumerates present HID interfaces by vendor and product ID. Open calls GetPreparsedData, which
 * builds the async FileStream, sets m_tryConnect, starts ReadInput and marks the device connected.
 * Close cancels the read, closes the stream and clears the handle and flags. SetConnected is the
 * one place connection state changes, and it raises HandleStateChanged only when the state really
 * changes.
 */
using Microsoft.Win32.SafeHandles;
using FENLAFEN.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FENLAFEN.WindowsHID
{
    internal abstract class PPHIDDevice : Win32HID, IDisposable
    {
        /// <summary>
        /// Built over m_hHandle with ownsHandle true, so closing it also releases the Win32 handle;
        /// null while no device is open.
        /// </summary>
        private FileStream m_fileStream = null;
        /// <summary>
        /// Input, output and feature sizes come from the device capabilities in GetPreparsedData
        /// and stay 0 until then.
        /// </summary>
        private int m_inputReportLength = 0;
        private int m_outputReportLength = 0;
        private int m_featureReportLength = 0;
        protected IntPtr m_hHandle;
        private bool m_isConnected = false;
        /// <summary>
        /// Set before the read thread starts, so ReadInput's loop runs even if it checks its
        /// condition before SetConnected(true) has run; cleared by Close and when ReadInput ends.
        /// </summary>
        private bool m_tryConnect = false;
        /// <summary>
        /// Reused for every read; ReadInput hands handlers a clone so the next read doesn't
        /// overwrite data they still hold.
        /// </summary>
        private byte[] m_arrInputReport = null;
        private IAsyncResult m_pendingAsyncRead = null;
        /// <summary>
        /// Created by the read loop and cancelled by Close to stop a pending ReadAsync.
        /// </summary>
        private CancellationTokenSource m_cancellationTokenSource;

        #region Dispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed stream is released here; unlike Close, this doesn't cancel the read,
        /// zero m_hHandle or raise a state change.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                if (m_fileStream != null)
                {
                    m_fileStream.Close();
                    m_fileStream = null;
                }
            }
        }

        #endregion

        /// <summary>
        /// init runs with the handle in Open once CreateFile has succeeded.
        /// </summary>
        internal DeviceInfo m_DeviceInfo = new DeviceInfo();

        internal PPHIDDevice()
        {
            m_isConnected = false;
        }

        /// <summary>
        /// Returns true on every path: if the teardown throws, the outer catch still returns true
        /// and the finally still zeroes the handle and clears both loop flags.
        /// </summary>
        internal bool Close()
        {
            try
            {
                if(m_fileStream != null)
                {
                    // If we have an active/pending read, cancel it
                    try
                    {
                        if (m_cancellationTokenSource != null)
                        {
                            // Signals the token passed to ReadAsync, so the read loop can stop
                            // instead of waiting for another report.
                            m_cancellationTokenSource.Cancel();
                        }

                        // Flush contents of file stream
                        m_fileStream.Flush();

                        // Closing the stream also closes the device handle, since the stream owns
                        // it; exceptions are swallowed because the device may already be gone.
                        m_fileStream.Close();
                    }
                    catch (System.IO.IOException)
                    {
                        // The device may already have been disconnected
                    }
                    catch (System.OperationCanceledException)
                    {
                    }
                    catch(Exception)
                    {
                    }
                    finally
                    {
                        // Always ensure we clear out the file
                        m_fileStream = null;
                    }
                }
            }
            catch (Exception)
            {
                // The device may already have been disconnected; continue on.
                return true; // still return true as worst case we still want to ensure the hardware is classified as disconnected
            }
            finally
            {
                // Runs however the block above ends, so after Close the object is disconnected;
                // SetConnected raises HandleStateChanged(false) only if it was connected.
                m_hHandle = IntPtr.Zero;
                SetConnected(false);
                m_tryConnect = false;
            }

            return true;
        }

        /// <summary>
        /// Returns the connected flag rather than the CreateFile result: true once GetPreparsedData
        /// succeeds, otherwise unchanged; if GetPreparsedData fails it throws out of here.
        /// </summary>
        internal bool Open(string strPath)
        {
            // Share mode 0 asks for exclusive access, and FILE_FLAG_OVERLAPPED is needed because
            // the FileStream built over this handle is opened as asynchronous.
            m_hHandle = Win32Device.CreateFile(strPath,
                GENERIC_READ | GENERIC_WRITE,                     // We need Read/Write I/O
                0,
                IntPtr.Zero,
                Win32Device.EFile.FILE_OPEN_EXISTING,
                0 | Win32Device.EFile.FILE_FLAG_OVERLAPPED,
                IntPtr.Zero);

            if (m_hHandle != Win32Device.InvalidHandleValue)
            {
                m_DeviceInfo.init(m_hHandle);

                GetPreparsedData();
            }
            else
            {
                // Keeps the rule that an unopened device holds IntPtr.Zero rather than the
                // invalid-handle value.
                m_hHandle = IntPtr.Zero;
            }

            return m_isConnected;
        }

        /// <summary>
        /// Reads the device capabilities, builds the stream and starts reading; the preparsed data
        /// is freed in finally whether or not those steps throw.
        /// </summary>
        private void GetPreparsedData()
        {
            IntPtr pPreparsedData;
            if (HidD_GetPreparsedData(m_hHandle, out pPreparsedData))
            {
                try
                {
                    // Get the device's capabilities.

                    HidCaps oCaps;
                    HidP_GetCaps(pPreparsedData, out oCaps);

                    // Store send and receive report buffer sizes.

                    m_inputReportLength = oCaps.InputReportByteLength;
                    m_outputReportLength = oCaps.OutputReportByteLength;
                    m_featureReportLength = oCaps.FeatureReportByteLength;

                    // The stream's buffer size equals one input report, and isAsync true matches
                    // the overlapped handle.
                    m_fileStream = new FileStream(new SafeFileHandle(m_hHandle, true), FileAccess.ReadWrite, m_inputReportLength, true);

                    m_arrInputReport = new byte[m_inputReportLength];

                    m_tryConnect = true;

                    // The thread only starts ReadInput; once it awaits, the loop goes on in
                    // continuations, and Open returns without waiting for input.
                    var workerThread = new Thread(async () => await ReadInput());
                    workerThread.Start();

                    // Raises HandleStateChanged(true) only if the device wasn't already marked
                    // connected.
                    SetConnected(true);
                }
                finally
                {
                    if (pPreparsedData != IntPtr.Zero)
                    {
                        HidD_FreePreparsedData(pPreparsedData);
                        pPreparsedData = IntPtr.Zero;
                    }
                }
            }
            else
            {
                // The exception is built before CloseHandle runs, while the failed call's error
                // state is still current; the handle is then zeroed so the object reads as
                // unopened.
                HIDDeviceException error = HIDDeviceException.GenerateWithWinError("GetPreparsedData failed");
                Win32Device.CloseHandle(m_hHandle);
                m_hHandle = IntPtr.Zero;
                throw error;
            }
        }

        /// <summary>
        /// Checking for a change keeps HandleStateChanged from firing twice when both the read loop
        /// and Close report disconnection.
        /// </summary>
        private void SetConnected(bool isConnected)
        {
            if (m_isConnected != isConnected)
            {
                m_isConnected = isConnected;
                HandleStateChanged(m_isConnected);
            }
        }

        /// <summary>
        /// Reads one input report per pass while connected or still connecting; an exception, such
        /// as cancellation from Close or an I/O error, leaves the loop and reports disconnection.
        /// </summary>
        private async Task ReadInput()
        {
            if (m_fileStream == null)
            {
                return;
            }

            try
            {
                m_cancellationTokenSource = new CancellationTokenSource();

                while (m_isConnected || m_tryConnect)
                {
                    int bytesRead = await m_fileStream.ReadAsync(m_arrInputReport, 0, m_inputReportLength, m_cancellationTokenSource.Token);
                    if (bytesRead > 0)
                    {
                        // Cloned because m_arrInputReport is reused by the next ReadAsync; the
                        // clone is the full report length even when fewer bytes arrived.
                        HandleInputReportDataReceived(m_arrInputReport.Clone() as byte[]);
                    }
                }

                SetConnected(false);
            }
            catch (Exception)
            {
                SetConnected(false);
            }

            m_tryConnect = false;
        }

        private async Task BeginAsyncReadTask()
        {
            if (m_fileStream == null)
            {
                return;
            }

            try
            {
                m_cancellationTokenSource = new CancellationTokenSource();

                while (m_isConnected)
                {
                    int bytesRead = m_inputReportLength;

                    try
                    {
                        Task<int> readTask = m_fileStream.ReadAsync(m_arrInputReport, 0, m_inputReportLength, m_cancellationTokenSource.Token);

                        await readTask;

                        bytesRead = readTask.Result;
                    }
                    catch (TaskCanceledException)
                    {
                        bytesRead = 0;
                    }
                    catch (OperationCanceledException)
                    {
                        bytesRead = 0;
                        SetConnected(false);
                    }
                    catch (System.IO.IOException)
                    {
                        bytesRead = 0;

                        // Thrown if device disconnected
                        SetConnected(false);
                    }
                    catch (Exception)
                    {
                        bytesRead = 0;
                        SetConnected(false);
                    }

                    if (bytesRead > 0)
                    {
                        byte[] inputBuffer = new byte[bytesRead];
                        Array.Copy(m_arrInputReport, inputBuffer, bytesRead);

                        if (inputBuffer.Length > 0)
                        {
                            Task.Run(() => {
                                HandleInputReportDataReceived(inputBuffer);
                            });
                        }
                    }
                    else
                    {
                        // Most likely a device disconnect
                        SetConnected(false);
                    }
                }
            }
            catch (TaskCanceledException)
            {
                SetConnected(false);
            }
            catch (OperationCanceledException)
            {
                SetConnected(false);
            }
            catch (System.IO.IOException)
            {
                // Called if the device has been disabled
                SetConnected(false);
            }
            catch (Exception)
            {
                SetConnected(false);
            }
        }

        /// <summary>
        /// Returns false for empty data and when building or sending throws, for example when data
        /// is longer than the padded buffer and Array.Copy fails.
        /// </summary>
        protected bool SetFeatureReport(byte[] data)
        {
            bool bSuccess = false;

            if(data.Length >0)
            {
                try
                {
                    byte[] report = BuildFeatureReportData(data);
                    bSuccess = HidD_SetFeature(m_hHandle, report, report.Length);
                }
                catch(Exception)
                {
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// data is both the output buffer for HidD_GetFeature and its length; on success a copy
        /// goes to HandleFeatureReportDataReceived, whose exceptions are swallowed, and the raw
        /// HidD_GetFeature result is returned.
        /// </summary>
        protected bool GetFeatureReport(byte[] data)
        {
            bool bSuccess = false;

            bSuccess = HidD_GetFeature(m_hHandle, data, data.Length);
            if (bSuccess)
            {
                try
                {
                    int dataToRetrieve = data.Length;
                    if (dataToRetrieve > 0)
                    {
                        byte[] data_chunk = new byte[dataToRetrieve];
                        System.Array.Copy(data, 0, data_chunk, 0, dataToRetrieve);

                        // Handle the chunk of data
                        HandleFeatureReportDataReceived(data_chunk);
                    }
                }
                catch
                {
                    // It is possible that the device could be rebooting while being looked for
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Returns a zero-filled buffer one byte longer than the device's feature report, with data
        /// copied to its start; e.g. a feature length of 8 and 3 data bytes give 9 bytes, the last
        /// 6 zero, and null or empty data gives all zeros.
        /// </summary>
        protected byte[] BuildFeatureReportData(byte[] data)
        {
            byte[] buffer = new byte[m_featureReportLength + 1];
            Array.Clear(buffer, 0, buffer.Length);

            if (data != null)
            {
                if (data.Length > 0)
                {
                    Array.Copy(data, 0, buffer, 0, data.Length);
                }
            }

            return buffer;
        }
        protected virtual void HandleFeatureReportDataReceived(byte[] data)
        {
        }

        protected virtual void HandleInputReportDataReceived(byte[] data)
        {
        }

        protected virtual void HandleStateChanged(bool isConnected)
        {
        }

        #region Enumeration
        /// <summary>
        /// Returns the first present HID interface path containing the lowercase vid/pid text, or
        /// null; e.g. nVid 0x1234 and nPid 0xAB search for "vid_1234&amp;pid_00ab". The list is
        /// freed in finally even on an early return.
        /// </summary>
        internal static string FindDevice(int nVid, int nPid)
        {
            string requiredString = string.Format("vid_{0:x4}&pid_{1:x4}", nVid, nPid);

            Guid hidGUID;
            HidD_GetHidGuid(out hidGUID);

            IntPtr hardwareDeviceInfo = Win32Device.SetupDiGetClassDevs(
                ref hidGUID,
                null,
                IntPtr.Zero,
                Win32Device.DIGCF_PRESENT | Win32Device.DIGCF_DEVICEINTERFACE);

            try
            {
                Win32Device.DeviceInterfaceData deviceInfoData = new Win32Device.DeviceInterfaceData();
                deviceInfoData.Size = Marshal.SizeOf(deviceInfoData);

                int i = 0;
                // Enumeration stops when SetupDiEnumDeviceInterfaces returns false past the last
                // interface.
                for (; Win32Device.SetupDiEnumDeviceInterfaces(hardwareDeviceInfo, 0, ref hidGUID, (UInt32)i, ref deviceInfoData); ++i)
                {
                    string sTempPath = Win32DeviceHelper.GetDevicePath(hardwareDeviceInfo, ref deviceInfoData);

                    if (sTempPath.IndexOf(requiredString) >= 0)
                    {
                        return sTempPath;
                    }
                }
            }
            finally
            {
                Win32Device.SetupDiDestroyDeviceInfoList(hardwareDeviceInfo);
            }

            return null;
        }

        /// <summary>
        /// Returns the index in nPidArray of the first product ID whose vid/pid text appears in the
        /// path, or -1; e.g. nVid 0x1234, IDs {0x0001, 0x0002} and a path containing
        /// "vid_1234&amp;pid_0002" give 1. A null path or array is caught and also gives -1.
        /// </summary>
        public static int getDevicePidIndex(string strDevicePath, ushort nVid, ushort[] nPidArray)
        {
            int nPidIndex = -1;
            try
            {
                for (int i = 0; i < nPidArray.Length; i++)
                {
                    string requiredString = string.Format("vid_{0:x4}&pid_{1:x4}", nVid, nPidArray[i]);
                    if (strDevicePath.IndexOf(requiredString) >= 0)
                    {
                        nPidIndex = i;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Catch exceptions
            }
            return nPidIndex;
        }


        /// <summary>
        /// Builds one entry per present HID interface whose path matches nVid and any ID in
        /// nPidArray, taking the product ID from the matched index and the names from strings read
        /// through a briefly opened handle.
        /// </summary>
        internal static List<HIDDeviceInformation> FindDevices(ushort nVid, ushort[] nPidArray)
        {
            List<HIDDeviceInformation> resultArray = new List<HIDDeviceInformation>();
            
            int nDevIndex = 0;

            Guid hidGUID;
            Win32HID.HidD_GetHidGuid(out hidGUID);

            IntPtr hardwareDeviceInfo = Win32Device.SetupDiGetClassDevs(
                ref hidGUID,
                null,
                IntPtr.Zero,
                Win32Device.DIGCF_PRESENT | Win32Device.DIGCF_DEVICEINTERFACE);

            try
            {
                Win32Device.DevInfoData devData = new Win32Device.DevInfoData();
                devData.Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(devData);

                Win32Device.DeviceInterfaceData deviceInfoData = new Win32Device.DeviceInterfaceData();
                deviceInfoData.Size = System.Runtime.InteropServices.Marshal.SizeOf(deviceInfoData);

                for (; Win32Device.SetupDiEnumDeviceInterfaces(hardwareDeviceInfo, 0, ref hidGUID, (UInt32)nDevIndex, ref deviceInfoData); ++nDevIndex)
                {
                    // Device data is fetched at the same index as the interface and used for the
                    // property query below.
                    Win32Device.SetupDiEnumDeviceInfo(hardwareDeviceInfo, (UInt32)nDevIndex, ref devData);
                    string sTempPath = Win32DeviceHelper.GetDevicePath(hardwareDeviceInfo, ref deviceInfoData);

                    int nPidIndex = getDevicePidIndex(sTempPath, nVid, nPidArray);
                    if (nPidIndex >= 0)
                    {
                        HIDDeviceInformation devInfo = new HIDDeviceInformation();

                        // Get the device node status
                        Win32Device.DevPropKey propkey = Win32Device.DEVPKEY_Device_Node_Status;
                        UInt32 type = 0;
                        Byte[] buffer = new Byte[16];
                        UInt32 sizeRequired = 16;
                        Win32Device.SetupDiGetDevicePropertyW(hardwareDeviceInfo, ref devData,
                            ref propkey, ref type, buffer, 16, ref sizeRequired, 0);

                        devInfo.DevicePath = sTempPath;
                        devInfo.ProductId = nPidArray[nPidIndex];

                        // Opened only to read the strings, and closed again before the next
                        // interface.
                        IntPtr m_hHandle = Win32Device.CreateFile(sTempPath,
                            GENERIC_READ | GENERIC_WRITE,                     // We need Read/Write I/O
                            0,
                            IntPtr.Zero,
                            Win32Device.EFile.FILE_OPEN_EXISTING,
                            0 | Win32Device.EFile.FILE_FLAG_OVERLAPPED,
                            IntPtr.Zero);

                        StringBuilder strBuffer = new StringBuilder(128);
                        if(HidD_GetProductString(m_hHandle, strBuffer, 128))
                        {
                            devInfo.FriendlyName = strBuffer.ToString();
                        }
                        // Used below as the base name when a name repeats.
                        string prodString = strBuffer.ToString();

                        if(HidD_GetSerialNumberString(m_hHandle, strBuffer, 128))
                        {
                            devInfo.FriendlyName = strBuffer.ToString();
                        }

                        if(HidD_GetIndexedString(m_hHandle, 6, strBuffer, 128))
                        {
                            devInfo.HardwareId = strBuffer.ToString();
                        }
                        Win32Device.CloseHandle(m_hHandle);

                        // Each earlier entry with an equal name raises the count and renames this
                        // entry to the product string plus the count, in list order; e.g. with
                        // product string P and earlier names N and P 1, a new N first matches N
                        // and becomes P 1, then matches P 1 and becomes P 2.
                        int nNameClaimCount = 0;
                        foreach(var newDevInfo in resultArray)
                        {
                            if (newDevInfo.FriendlyName == devInfo.FriendlyName)
                            {
                                nNameClaimCount++;
                                devInfo.FriendlyName = prodString + " " + nNameClaimCount;
                            }
                        }

                        resultArray.Add(devInfo);
                    }
                }              
            }
            finally
            {
                Win32Device.SetupDiDestroyDeviceInfoList(hardwareDeviceInfo);
            }

            return resultArray;
        }
        #endregion
    }
}
