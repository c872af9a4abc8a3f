using Serilog;
using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace WebInstaller.Services
{
    public class PrinterService : IPrinterService
    {
        /// <summary>
        /// Captured once, when the type is first used, from the culture current at that moment. It
        /// is passed to the wireless setup tool as its language argument.
        /// </summary>
        public static string LanguageStringTwoLetter = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
        private readonly SystemUtility _systemUtility;

        #region pinvoke
        #region structs
        /// <summary>
        /// Mirrors the native DEVMODE layout with ANSI strings, because it is filled by
        /// DocumentPropertiesA. The device and form names are fixed 32-character inline buffers, so
        /// the field order and sizes must stay exactly as declared.
        /// </summary>
        public struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public short dmOrientation;
            public short dmPaperSize;
            public short dmPaperLength;
            public short dmPaperWidth;
            public short dmScale;
            public short dmCopies;
            public short dmDefaultSource;
            public short dmPrintQuality;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
            public string dmFormName;
            public short dmUnusedPadding;
            public short dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
        };
        public struct PRINTER_DEFAULTS
        {
            // String for the datatype
            public IntPtr pDatatype;
            // Pointer to a DEVMODE structure
            public IntPtr pDevMode;
            // Int32 that specifies the access rights required
            public int DesiredAccess;
        }
        /// <summary>
        /// Passed with GetPrinter/SetPrinter level 8, which carries the printer's global default
        /// DEVMODE.
        /// </summary>
        public struct PRINTER_INFO_8
        {
            public IntPtr pDevMode;
            public int pSecurityDescriptor;
        }

        /// <summary>
        /// Passed with GetPrinter/SetPrinter level 9, which carries the per-user default DEVMODE.
        /// </summary>
        public struct PRINTER_INFO_9
        {
            public IntPtr pDevMode;
            public int pSecurityDescriptor;
        }
        #endregion // structs
        #region pinvoke
        /// <summary>
        /// Bit in DEVMODE.dmFields that says whether the driver exposes dmDuplex. All three duplex
        /// methods check it before reading or writing that field.
        /// </summary>
        public const long DM_DUPLEX = 0x00001000L;
        public const long DM_ORIENTATION = 0x00000001L;
        public const long DM_SCALE = 0x00000010L;
        public const long DMORIENT_PORTRAIT = 1;
        public const long DMORIENT_LANDSCAPE = 2;
        public const int DM_MODIFY = 8;
        public const int DM_COPY = 2;
        public const int DM_IN_BUFFER = 8;
        public const int DM_OUT_BUFFER = 2;
        public const int PRINTER_ACCESS_ADMINISTER = 0x4;
        public const int PRINTER_ACCESS_USE = 0x8;

        public const int STANDARD_RIGHTS_REQUIRED = 0xF0000;
        /// <summary>
        /// Evaluates to 0xF000C. Opening with this access is needed before SetPrinter or
        /// SetPrinterDataEx can change printer settings.
        /// </summary>
        public const int PRINTER_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE);
        public const int CCHDEVICENAME = 32;
        public const int CCHFORMNAME = 32;
        public const short CCDEVICENAME = 32;
        public const short CCFORMNAME = 32;
        [DllImport("kernel32.dll", EntryPoint = "GetLastError", SetLastError = false,
            ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetLastError();

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true,
            CallingConvention = CallingConvention.StdCall)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// The ANSI entry point, so the printer name is marshalled as a single-byte string. Names
        /// that cannot be represented in the ANSI code page will not match.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "DocumentPropertiesA", SetLastError = true, ExactSpelling = true,
            CallingConvention = CallingConvention.StdCall)]
        public static extern int DocumentProperties(IntPtr hwnd, IntPtr hPrinter, [MarshalAs(UnmanagedType.LPStr)] string pDeviceNameg, IntPtr pDevModeOutput, IntPtr pDevModeInput, int fMode);

        [DllImport("winspool.Drv", EntryPoint = "GetPrinterA", SetLastError = true, ExactSpelling = true,
            CallingConvention = CallingConvention.StdCall)]
        public static extern bool GetPrinter(IntPtr hPrinter, int dwLevel,
          IntPtr pPrinter, int dwBuf, ref int dwNeeded);

        // This is the function that retrives a handle identifier
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

        [DllImport("winspool.Drv", EntryPoint = "SetPrinterA", SetLastError = true, ExactSpelling = true)]
        public static extern bool SetPrinter(IntPtr hPrinter, Int32 Level, IntPtr pPrinter, Int32 Command);

        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint SetPrinterData(IntPtr hPrinter, string pValueName, UInt32 Type, byte[] pData, UInt32 cbData);

        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint SetPrinterDataEx(IntPtr hPrinter, string pKeyName, string pValueName, UInt32 Type, byte[] pData, UInt32 cbData);

        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetDefaultPrinter(string Printer);

        [DllImport("printui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern void PrintUIEntryW(IntPtr hwnd, IntPtr hinst, string lpszCmdLine, int nCmdShow);
        #endregion //pinvoke
        #endregion

        // Constructor
        public PrinterService(SystemUtility systemUtility)
        {
            _systemUtility = systemUtility;
        }

        /// <summary>
        /// Returns the driver's current dmDuplex value. It returns 0 on every failure path, with
        /// the reason in errorMessage. Since a valid duplex value is 1 to 3, a 0 result always
        /// means nothing was read.
        /// </summary>
        public short GetPrinterDuplex(string sPrinterName, out string errorMessage)
        {
            errorMessage = string.Empty;
            short duplexOut = 0;
            // Need a handle to read the duplex setting
            IntPtr hPrinter = new IntPtr(0);
            // set up a default struct to get a handle
            PRINTER_DEFAULTS def = new PRINTER_DEFAULTS();
            DEVMODE dm = new DEVMODE();
            int nRet = 0;
            // Read-only access is enough here, because nothing is written back to the printer.
            def.DesiredAccess = PRINTER_ACCESS_USE;
            nRet = OpenPrinter(sPrinterName, out hPrinter, ref def);
            if (nRet == 0 || (hPrinter == IntPtr.Zero))
            {
                // 5 is ERROR_ACCESS_DENIED.
                if (GetLastError() == 5)
                    errorMessage = "Access denied -- See the article for more info.";
                else
                    errorMessage = "Cannot open the printer specified (make sure the printer name is correct).";
                return duplexOut;
            }
            else
            {
                // With null buffers and mode 0, DocumentProperties returns the number of bytes the
                // full DEVMODE needs, including driver-private data. A negative result means
                // failure.
                nRet = DocumentProperties(IntPtr.Zero, hPrinter, sPrinterName,
                            IntPtr.Zero, IntPtr.Zero, 0);
                if (nRet < 0)
                {
                    errorMessage = "Cannot get the size of the DEVMODE structure.";
                }
                else
                {
                    // The buffer is sized from the reported DEVMODE size plus 100 bytes of slack.
                    // Mode 2 (DM_OUT_BUFFER) then writes the full structure into it.
                    IntPtr hPrinterMemory = Marshal.AllocCoTaskMem(nRet + 100);

                    // The second Document Properties call gets the
                    // DEVMODE for the printer and puts it in the IntPtr
                    // location that is specified.
                    nRet = DocumentProperties(IntPtr.Zero, hPrinter, sPrinterName,
                        hPrinterMemory, IntPtr.Zero, DM_OUT_BUFFER);
                    if (nRet < 0)// cancel
                    {
                        errorMessage = "Cannot get the DEVMODE structure.";
                    }
                    else
                    {
                        // now we can use PtrToStructure to marshal the
                        // data into a structure so that we can look at the
                        // properties..  i use the inverse of this same approach
                        // to set the properties.
                        dm = (DEVMODE)Marshal.PtrToStructure(hPrinterMemory, dm.GetType());
                        // If the driver leaves DM_DUPLEX unset in dmFields, dmDuplex is not
                        // meaningful, so it is not returned.
                        if (!Convert.ToBoolean((dm.dmFields & DM_DUPLEX)))
                        {
                            errorMessage = "You cannot modify the duplex flag for this printer because it does not support duplex or the driver does not support setting it from the Windows API.";
                        }
                        else
                        {
                            duplexOut = dm.dmDuplex;
                        }
                    }
                    Marshal.FreeCoTaskMem(hPrinterMemory);
                }
            }
            // here we clean up by freeing the resources we used
            if (hPrinter != IntPtr.Zero) ClosePrinter(hPrinter);
            return duplexOut;
        }

        /// <summary>
        /// Sets duplex through the level 8 (global default) DEVMODE, then also writes the registry
        /// value and, for names containing "KX" or "GX", runs the external tool. The return value
        /// reflects only the SetPrinter result. The registry and tool steps do not affect it.
        /// </summary>
        public bool SetPrinterDuplex(string sPrinterName, int nDuplexSetting, out string errorMessage)
        {
            Log.Information("Setting {Printer} duplex to {Setting}", sPrinterName, nDuplexSetting);
            try
            {
                errorMessage = string.Empty;
                bool bFlag = false;
                // Need a handle to set the duplex setting
                IntPtr hPrinter = new IntPtr(0);
                // set up a default struct to get a handle
                PRINTER_DEFAULTS def = new PRINTER_DEFAULTS();
                PRINTER_INFO_8 pinfo8 = new PRINTER_INFO_8();
                // This struct specifies printer settings.. this is what we need
                // to set.  We do this by setting the duplex flag of the printer.
                DEVMODE dm = new DEVMODE();
                IntPtr hPrinterMemory = new IntPtr(0);
                int nNeeded = 0;
                int nRet = 0;
                int nPrinterMemSize = 0;
                // Need simplex, veritcal or horizontal
                if (nDuplexSetting > 3 | nDuplexSetting < 1)
                {
                    errorMessage = "Error: dwDuplexSetting is incorrect.";
                    return bFlag;
                }
                // Full access is required because SetPrinter is called later on this handle.
                def.DesiredAccess = PRINTER_ALL_ACCESS;
                nRet = OpenPrinter(sPrinterName, out hPrinter, ref def);
                if (nRet == 0 || (hPrinter == IntPtr.Zero))
                {
                    if (GetLastError() == 5)
                        errorMessage = "Access denied -- See the article for more info.";
                    else
                        errorMessage = "Cannot open the printer specified (make sure the printer name is correct).";
                    return bFlag;
                }
                // We're supposted to do this before we set the devmode
                // to check to see if the driver supports the duplex function
                // hence an error message upon failure.
                nRet = DocumentProperties(IntPtr.Zero, hPrinter, sPrinterName,
                                     IntPtr.Zero, IntPtr.Zero, 0);
                IntPtr hDevModeMemory;
                if (nRet < 0)
                {
                    errorMessage = "Cannot get the size of the DEVMODE structure.";
                }
                else
                {
                    // next we allocate some global memory
                    hDevModeMemory = Marshal.AllocCoTaskMem(nRet + 100);
                    // Then we get the DEVMODE structure and put it
                    // in our memory.
                    nRet = DocumentProperties(IntPtr.Zero, hPrinter, sPrinterName,
                        hDevModeMemory, IntPtr.Zero, DM_OUT_BUFFER);
                    if (nRet < 0)
                    {
                        errorMessage = "Cannot get the DEVMODE structure.";
                    }
                    else
                    {
                        // Then, we marshal that memory into the
                        // structure object so that its properties are
                        // accessable.  This must be in place to set them.
                        dm = (DEVMODE)Marshal.PtrToStructure(hDevModeMemory, dm.GetType());
                        // again, need to flip the bits with the &.  check to see
                        // if the printer supports duplex operation and lets you
                        // set it.
                        if (!Convert.ToBoolean((dm.dmFields & DM_DUPLEX)))
                        {
                            errorMessage = "You cannot modify the duplex flag for this printer because it does not support duplex or the driver does not support setting it from the Windows API.";
                        }
                        else
                        {
                            // If all that works, we can get down to business.
                            // set the dmDuplex property of the struct like
                            // we got our pointer with the values given by the
                            // DEVMODE property.
                            dm.dmDuplex = (short)nDuplexSetting;

                            // here we set the struct into the space
                            // we allocated earlier using StructureToPtr.  This
                            // lets us set the struct members in a way.
                            Marshal.StructureToPtr(dm, hDevModeMemory, true);

                            // Another call to DocumentProperties; this actually
                            // sets the DM to the printer.  In its function def, you
                            // see the use of DM_IN_BUFFER and DM_OUT_BUFFER.
                            nRet = DocumentProperties(IntPtr.Zero, hPrinter, sPrinterName,
                                hDevModeMemory, hDevModeMemory, DM_OUT_BUFFER | DM_IN_BUFFER);

                            if (nRet < 0)
                            {
                                // handle error;
                                errorMessage = "Unable to set duplex setting to this printer.";
                            }
                            else
                            {
                                // now if all those things have worked, we
                                // can call GetPrinter and do the same thing
                                // we did above that got us the DEVMODE
                                // structure to now actually _set_ it
                                GetPrinter(hPrinter, 8, IntPtr.Zero, 0, ref nNeeded);
                                if (nNeeded == 0)
                                {
                                    // handle error
                                    errorMessage = "GetPrinter failed.";
                                }
                                else
                                {
                                    // Same 100-byte slack as the DEVMODE buffer. Only nNeeded is
                                    // passed as the buffer size.
                                    hPrinterMemory = Marshal.AllocCoTaskMem(nNeeded + 100);

                                    nRet = GetPrinter(hPrinter, 8, hPrinterMemory, nNeeded, ref nPrinterMemSize) ? 1 : 0;
                                    if (nRet == 0)
                                    {
                                        // handle it
                                        errorMessage = "Unable to get shared printer settings.";
                                    }
                                    else
                                    {
                                        // now we can set the PRINTER_INFO_8
                                        // structure of the printer to use the
                                        // DEVMODE that we set, effectively changing
                                        // the printer's setting.
                                        pinfo8 = (PRINTER_INFO_8)Marshal.PtrToStructure(hPrinterMemory, pinfo8.GetType());

                                        // point the printer info at the modified DEVMODE
                                        pinfo8.pDevMode = hDevModeMemory;

                                        // security descriptor is zero; this is used to set printer
                                        // security properties
                                        pinfo8.pSecurityDescriptor = 0;

                                        // we need the struct into memory again so we can
                                        // set its values; this should place a copy into
                                        // the ram we allocated earlier.
                                        Marshal.StructureToPtr(pinfo8, hPrinterMemory, true);

                                        // finally, we get down to it and call SetPrinter to
                                        // set the printer with our new devmode struct values
                                        // for change..
                                        nRet = SetPrinter(hPrinter, 8, hPrinterMemory, 0) ? 1 : 0;

                                        if (nRet == 0)
                                        {
                                            // handle error
                                            errorMessage = "Unable to set shared printer settings.";
                                        }

                                        // True only when SetPrinter succeeded. Every earlier
                                        // failure leaves it false, with the reason in
                                        // errorMessage.
                                        bFlag = Convert.ToBoolean(nRet);
                                    }
                                }
                            }
                        }
                    }
                    Marshal.FreeCoTaskMem(hDevModeMemory);
                    Marshal.FreeCoTaskMem(hPrinterMemory);
                }
                if (hPrinter != IntPtr.Zero)
                {
                    ClosePrinter(hPrinter);
                }

                // Runs whenever the printer opened and the value was in range, even if the DEVMODE
                // path above failed or the driver lacks duplex support.
                SetPrinterDuplexRegistries(sPrinterName, nDuplexSetting);

                // This is a case-sensitive substring test on the printer name, not on the driver.
                if (sPrinterName.Contains("KX") || sPrinterName.Contains("GX"))
                {
                    CallKXApiSetPrinterDuplex(sPrinterName, nDuplexSetting);
                }
                Log.Information("Finished settting {Printer} duplex to {Setting} with {ReturnValue}", sPrinterName, nDuplexSetting, bFlag);
                return bFlag;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error when setting {Printer} duplex to {Setting}", sPrinterName, nDuplexSetting);
            }
            // Reached only after an exception. Every normal path returns earlier.
            errorMessage = "Unknown error";
            return false;
        }

        /// <summary>
        /// Same sequence as SetPrinterDuplex, but it goes through level 9, which holds the per-user
        /// default DEVMODE rather than the global one.
        /// </summary>
        public bool SetPrinterDuplexGlobal(string sPrinterName, int nDuplexSetting, out string errorMessage)
        {
            Log.Information("Setting {Printer} duplex to {Setting}", sPrinterName, nDuplexSetting);
            try
            {
                errorMessage = string.Empty;
                bool bFlag = false;
                // Need a handle to set the duplex setting
                IntPtr hPrinter = new IntPtr(0);
                // set up a default struct to get a handle
                PRINTER_DEFAULTS def = new PRINTER_DEFAULTS();
                PRINTER_INFO_9 pinfo9 = new PRINTER_INFO_9();
                // This struct specifies printer settings.. this is what we need
                // to set.  We do this by setting the duplex flag of the printer.
                DEVMODE dm = new DEVMODE();
                IntPtr hPrinterMemory = new IntPtr(0);
                int nNeeded = 0;
                int nRet = 0;
                int nPrinterMemSize = 0;
                // Need simplex, veritcal or horizontal
                if (nDuplexSetting > 3 | nDuplexSetting < 1)
                {
                    errorMessage = "Error: dwDuplexSetting is incorrect.";
                    return bFlag;
                }
                // Full access is required because SetPrinter is called later on this handle.
                def.DesiredAccess = PRINTER_ALL_ACCESS;
                nRet = OpenPrinter(sPrinterName, out hPrinter, ref def);
                if (nRet == 0 || (hPrinter == IntPtr.Zero))
                {
                    if (GetLastError() == 5)
                        errorMessage = "Access denied -- See the article for more info.";
                    else
                        errorMessage = "Cannot open the printer specified (make sure the printer name is correct).";
                    return bFlag;
                }
                // We're supposted to do this before we set the devmode
                // to check to see if the driver supports the duplex function
                // hence an error message upon failure.
                nRet = DocumentProperties(IntPtr.Zero, hPrinter, sPrinterName,
                                     IntPtr.Zero, IntPtr.Zero, 0);
                IntPtr hDevModeMemory;
                if (nRet < 0)
                {
                    errorMessage = "Cannot get the size of the DEVMODE structure.";
                }
                else
                {
                    // next we allocate some global memory
                    hDevModeMemory = Marshal.AllocCoTaskMem(nRet + 100);
                    // Then we get the DEVMODE structure and put it
                    // in our memory.
                    nRet = DocumentProperties(IntPtr.Zero, hPrinter, sPrinterName,
                                              hDevModeMemory, IntPtr.Zero, DM_OUT_BUFFER);
                    if (nRet < 0)
                    {
                        errorMessage = "Cannot get the DEVMODE structure.";
                    }
                    else
                    {
                        // Then, we marshal that memory into the
                        // structure object so that its properties are
                        // accessable.  This must be in place to set them.
                        dm = (DEVMODE)Marshal.PtrToStructure(hDevModeMemory, dm.GetType());
                        // again, need to flip the bits with the &.  check to see
                        // if the printer supports duplex operation and lets you
                        // set it.
                        if (!Convert.ToBoolean((dm.dmFields & DM_DUPLEX)))
                        {
                            errorMessage = "You cannot modify the duplex flag for this printer because it does not support duplex or the driver does not support setting it from the Windows API.";
                        }
                        else
                        {
                            // If all that works, we can get down to business.
                            // set the dmDuplex property of the struct like
                            // we got our pointer with the values given by the
                            // DEVMODE property.
                            dm.dmDuplex = (short)nDuplexSetting;

                            // here we set the struct into the space
                            // we allocated earlier using StructureToPtr.  This
                            // lets us set the struct members in a way.
                            Marshal.StructureToPtr(dm, hDevModeMemory, true);

                            // Another call to DocumentProperties; this actually
                            // sets the DM to the printer.  In its function def, you
                            // see the use of DM_IN_BUFFER and DM_OUT_BUFFER.
                            nRet = DocumentProperties(IntPtr.Zero, hPrinter, sPrinterName,
                                                      hDevModeMemory, hDevModeMemory, DM_OUT_BUFFER | DM_IN_BUFFER);

                            if (nRet < 0)
                            {
                                // handle error;
                                errorMessage = "Unable to set duplex setting to this printer.";
                            }
                            else
                            {
                                // now if all those things have worked, we
                                // can call GetPrinter and do the same thing
                                // we did above that got us the DEVMODE
                                // structure to now actually _set_ it
                                GetPrinter(hPrinter, 9, IntPtr.Zero, 0, ref nNeeded);
                                if (nNeeded == 0)
                                {
                                    // handle error
                                    errorMessage = "GetPrinter failed.";
                                }
                                else
                                {
                                    hPrinterMemory = Marshal.AllocCoTaskMem(nNeeded + 100);

                                    nRet = GetPrinter(hPrinter, 9, hPrinterMemory, nNeeded, ref nPrinterMemSize) ? 1 : 0;
                                    if (nRet == 0)
                                    {
                                        // handle it
                                        errorMessage = "Unable to get shared printer settings.";
                                    }
                                    else
                                    {
                                        // now we can set the PRINTER_INFO_9
                                        // structure of the printer to use the
                                        // DEVMODE that we set, effectively changing
                                        // the printer's setting.
                                        pinfo9 = (PRINTER_INFO_9)Marshal.PtrToStructure(hPrinterMemory, pinfo9.GetType());

                                        // point the printer info at the modified DEVMODE
                                        pinfo9.pDevMode = hDevModeMemory;

                                        // security descriptor is zero; this is used to set printer
                                        // security properties
                                        pinfo9.pSecurityDescriptor = 0;

                                        // we need the struct into memory again so we can
                                        // set its values; this should place a copy into
                                        // the ram we allocated earlier.
                                        Marshal.StructureToPtr(pinfo9, hPrinterMemory, true);

                                        // finally, we get down to it and call SetPrinter to
                                        // set the printer with our new devmode struct values
                                        // for change..
                                        nRet = SetPrinter(hPrinter, 9, hPrinterMemory, 0) ? 1 : 0;

                                        if (nRet == 0)
                                        {
                                            // handle error
                                            errorMessage = "Unable to set shared printer settings.";
                                        }

                                        // True only when SetPrinter level 9 succeeded.
                                        bFlag = Convert.ToBoolean(nRet);
                                    }
                                }
                            }
                        }
                    }
                    Marshal.FreeCoTaskMem(hDevModeMemory);
                    Marshal.FreeCoTaskMem(hPrinterMemory);
                }
                if (hPrinter != IntPtr.Zero)
                {
                    ClosePrinter(hPrinter);
                }

                // Runs regardless of the outcome above, as in SetPrinterDuplex.
                SetPrinterDuplexRegistries(sPrinterName, nDuplexSetting);

                if (sPrinterName.Contains("KX") || sPrinterName.Contains("GX"))
                {
                    CallKXApiSetPrinterDuplex(sPrinterName, nDuplexSetting);
                }
                
                Log.Information("Finished settting {Printer} duplex to {Setting} with {ReturnValue}", sPrinterName, nDuplexSetting, bFlag);
                return bFlag;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error when setting {Printer} duplex to {Setting}", sPrinterName, nDuplexSetting);
            }
            errorMessage = "Unknown error";
            return false;
        }

        /// <summary>
        /// Writes the flag into both the 32-bit and the 64-bit registry view, so it is present
        /// whichever view the driver reads. A view without the printer's PrinterDriverData key is
        /// skipped.
        /// </summary>
        private void SetPrinterDuplexRegistries(string printerName, int value)
        {
            string registryPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers\" + printerName + @"\PrinterDriverData";
            string valueName = "KXDuplexDefault";
            // Maps 1 (simplex) to 0, and maps 2 or 3 to 1. The orientation of two-sided printing
            // is not kept in this value.
            var duplexValue = value == 1 ? 0 : 1;

            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(registryPath, true))
            {
                key?.SetValue(valueName, duplexValue, RegistryValueKind.DWord);
            }
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(registryPath, true))
            {
                key?.SetValue(valueName, duplexValue, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Runs the bundled command-line tool synchronously. Its failures are only logged and never
        /// reach the caller's result.
        /// </summary>
        private void CallKXApiSetPrinterDuplex(string printerName, int value)
        {
            Log.Information("Calling KX Api to set duplex printer value for printer {Printer}", printerName);
            try
            {
                // Any value other than 2 or 3 falls back to SIMPLEX.
                var valueString = "SIMPLEX";
                if (value == 2)
                {
                    valueString = "VERTICAL";
                }
                else if (value == 3)
                {
                    valueString = "HORIZONTAL";
                }
                // This is a relative path, so it resolves against the process's current working
                // directory, not the executable's folder.
                string setupPath = Path.Combine("Utils", _systemUtility.Is64Bit ? "KmSetKX64.exe" : "KmSetKX32.exe");
                // Embedded double quotes in the printer name are backslash-escaped, so the name
                // stays a single quoted argument.
                string arguments = $"SET -n \"{printerName?.Replace("\"", "\\\"")}\" -v \"DUPLEX={valueString}\"";
                var kmSetKXToolProcess = CreateProcess(setupPath, arguments);

                Log.Debug("KMSetKXToolProcess StartInfo: {FileName} {Arguments}", kmSetKXToolProcess.StartInfo.FileName, kmSetKXToolProcess.StartInfo.Arguments);

                kmSetKXToolProcess.Start();
                // Blocks the calling thread until the tool exits. No timeout applies.
                kmSetKXToolProcess.WaitForExit();
                Log.Information("Finished calling KX Api to set duplex printer value for printer {Printer}", printerName);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error calling KX Api to set duplex printer value for printer {Printer}", printerName);
            }
        }

        /// <summary>
        /// Opens the printer and writes DWORD 1 to "StatusMonitor" and "PrintNotify". The returned
        /// flag is true whenever OpenPrinter succeeded. A failed write shows up only in
        /// errorMessage.
        /// </summary>
        public bool SetStatusMonitor(string sPrinterName, int nMonitorSetting, out string errorMessage)
        {
            Log.Information("Setting {Printer} status monitor to {Setting}", sPrinterName, nMonitorSetting);
            try
            {
                errorMessage = string.Empty;
                bool bFlag = false;
                // Need a handle to the printer
                IntPtr hPrinter = new IntPtr(0);
                // set up a default struct to get a handle
                PRINTER_DEFAULTS def = new PRINTER_DEFAULTS();
                int nRet = 0;
                // Full access is needed to write printer data.
                def.DesiredAccess = PRINTER_ALL_ACCESS;
                nRet = OpenPrinter(sPrinterName, out hPrinter, ref def);
                if (nRet == 0 || (hPrinter == IntPtr.Zero))
                {
                    if (GetLastError() == 5)
                        errorMessage = "Access denied -- See the article for more info.";
                    else
                        errorMessage = "Cannot open the printer specified (make sure the printer name is correct).";
                    return bFlag;
                }

                // Type 4 is REG_DWORD, and 1 is written regardless of nMonitorSetting, which is
                // only logged.
                uint statusMonitorResult = SetPrinterData(hPrinter, "StatusMonitor", 4, BitConverter.GetBytes(1),
                    sizeof(int));
                uint printNotifyResult = SetPrinterData(hPrinter, "PrintNotify", 4, BitConverter.GetBytes(1),
                    sizeof(int));

                // Each call returns 0 (ERROR_SUCCESS) or its own error code.
                if (statusMonitorResult != 0 || printNotifyResult != 0)
                {
                    errorMessage = "Unable to set shared printer settings.";
                }

                bFlag = Convert.ToBoolean(nRet);
                if (hPrinter != IntPtr.Zero)
                {
                    ClosePrinter(hPrinter);
                }
                Log.Information("Finished settting {Printer} status monitor to {Setting} with {ReturnValue}", sPrinterName, nMonitorSetting, bFlag);
                return bFlag;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error when setting {Printer} status monitor to {Setting}", sPrinterName, nMonitorSetting);
            }
            errorMessage = "Unknown error";
            return false;
        }

        /// <summary>
        /// Writes DWORD 1 to "ChinaRedEnabled" under the PrinterDriverData key. As in
        /// SetStatusMonitor, the returned flag only means the printer opened.
        /// </summary>
        public bool SetChinaRed(string sPrinterName, out string errorMessage)
        {
            Log.Information("Enabling China Red in {Printer} in the printer data", sPrinterName);
            try
            {
                errorMessage = string.Empty;
                bool bFlag = false;
                // Need a handle to the printer
                IntPtr hPrinter = new IntPtr(0);
                // set up a default struct to get a handle
                PRINTER_DEFAULTS def = new PRINTER_DEFAULTS();
                int nRet = 0;
                // Full access is needed to write printer data.
                def.DesiredAccess = PRINTER_ALL_ACCESS;
                nRet = OpenPrinter(sPrinterName, out hPrinter, ref def);
                if (nRet == 0 || (hPrinter == IntPtr.Zero))
                {
                    if (GetLastError() == 5)
                        errorMessage = "Access denied -- See the article for more info.";
                    else
                        errorMessage = "Cannot open the printer specified (make sure the printer name is correct).";
                    return bFlag;
                }

                uint chinaRedResult = SetPrinterDataEx(hPrinter, "PrinterDriverData", "ChinaRedEnabled", 4, BitConverter.GetBytes(1),
                    sizeof(int));

                if (chinaRedResult != 0)
                {
                    errorMessage = "Unable to enable china red in the printer data.";
                }

                bFlag = Convert.ToBoolean(nRet);
                if (hPrinter != IntPtr.Zero)
                {
                    ClosePrinter(hPrinter);
                }
                Log.Information("Finished enabling China Red in {Printer} in the printer data with {ReturnValue}", sPrinterName, bFlag);
                return bFlag;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error when enabling China Red in {Printer} in the printer data", sPrinterName);
            }
            errorMessage = "Unknown error";
            return false;
        }

        public uint PrintTestPage(string modelName)
        {
            Log.Information("Sending test page to {Printer}", modelName);
            try
            {
                ConnectionOptions objConnectionOptions = new ConnectionOptions
                {
                    EnablePrivileges = true,
                    Timeout = ManagementOptions.InfiniteTimeout,
                    Authentication = AuthenticationLevel.PacketPrivacy,
                    Impersonation = ImpersonationLevel.Impersonate
                };
                EnumerationOptions objSearchOptions = new EnumerationOptions
                {
                    Rewindable = false,
                    ReturnImmediately = true,
                    DirectRead = true,
                    EnumerateDeep = false
                };
                string sComputerName = Environment.MachineName;
                ManagementScope objManagementScope = new ManagementScope(@"\\" + sComputerName + @"\root\CIMV2",
                    objConnectionOptions);
                SelectQuery objSelectQuery = new SelectQuery("SELECT * FROM Win32_Printer");
                // An empty or null name selects the default printer instead. Backslashes and
                // single quotes are escaped so the name stays inside the WQL string literal.
                objSelectQuery.QueryString += string.IsNullOrEmpty(modelName) ? " WHERE Default = True" : $" WHERE Name = '{modelName.Replace("\\", "\\\\").Replace("'", "\\'")}'";

                // Connects to the local machine's WMI namespace with packet privacy and
                // impersonation. The infinite timeout means a stalled WMI call blocks
                // indefinitely.
                objManagementScope.Connect();
                using (ManagementObjectSearcher objSearcherPrinter =
                    new ManagementObjectSearcher(objManagementScope, objSelectQuery, objSearchOptions))
                {
                    ManagementObject objPrinter =
                        objSearcherPrinter.Get().OfType<ManagementObject>().FirstOrDefault();
                    // The exception is caught below, so a missing printer yields the return value
                    // 1, not a thrown error.
                    if (objPrinter == null)
                        throw new InvalidOperationException("Printer not found");

                    InvokeMethodOptions objInvokeMethodOptions =
                        new InvokeMethodOptions(null, ManagementOptions.InfiniteTimeout);

                    using (ManagementBaseObject objInParameters = objPrinter.GetMethodParameters("PrintTestPage"))
                    using (ManagementBaseObject objOutParameters =
                        objPrinter.InvokeMethod("PrintTestPage", objInParameters, objInvokeMethodOptions))
                    {
                        Log.Information("Finished sending test page to {Printer} with {ReturnValue}", modelName, (uint)objOutParameters["ReturnValue"]);
                        // Win32_Printer.PrintTestPage returns 0 on success, so any non-zero value,
                        // including the 1 from the catch path, means failure.
                        return (uint)objOutParameters["ReturnValue"];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error when sending test page to {Printer}", modelName);
            }
            // Reached only after an exception. The value 1 lets callers treat it like any non-zero
            // WMI failure code.
            return 1;
        }

        public void SetPrinterAsDefault(string modelName)
        {
            Log.Information("Setting printer {driver} as default", modelName);
            try
            {
                // The bool result of SetDefaultPrinter is ignored. The catch only sees exceptions
                // raised while marshalling.
                SetDefaultPrinter(modelName);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error when setting printer {driver} as default", modelName);
            }
        }

        public void OpenClientTool(string modelName)
        {
            Log.Information("Opening client tool for printer {driver}", modelName);
            try
            {
                // setup the client tool
                {
                    // %ProgramW6432% expands to the 64-bit Program Files folder even from a 32-bit
                    // process. On a 32-bit OS, %ProgramFiles% is used instead.
                    string setupPath = Path.Combine(
                    Environment.Is64BitOperatingSystem ?
                        Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramW6432%"), "Jalrovik", "ClientTool") :
                        Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramFiles%"), "Jalrovik", "ClientTool"), "KMSTMVM.exe");
                    string arguments = "";
                    Log.Debug("ClientToolProcess StartInfo: {FileName} {Arguments}", setupPath, arguments);

                    // Started without elevation, so the client tool runs as the signed-in user
                    // rather than with the installer's rights.
                    _systemUtility.ExecuteProcessUnElevated(setupPath, arguments, "");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error setting the wifi setup tool for printer {driver}", modelName);
            }
        }

        public void SetWifiSetup(string modelName, string clientToolDir)
        {
            Log.Information("Setting the wifi setup tool for printer {driver}", modelName);
            try
            {
                // Print Wifi Setup Sheet
                {
                    // The current default printer is captured before it is switched. It is
                    // restored at the end only if no exception occurs on the way.
                    string currentPrinterName = new PrinterSettings().PrinterName;
                    Log.Information("Retrieving default printer {printer}", currentPrinterName);
                    // The target printer is made the default while the setup tools run, and is
                    // switched back afterwards.
                    SetPrinterAsDefault(modelName);

                    // setup the client tool
                    {
                        string setupPath = Path.Combine(clientToolDir, "KMSTMVM.exe");
                        string arguments = @"/H";
                        // "/H" is passed to the client tool, which is started hidden with
                        // redirected input and output, as CreateProcess sets up.
                        var clientToolProcess = CreateProcess(setupPath, arguments);

                        Log.Debug("ClientToolProcess StartInfo: {FileName} {Arguments}", clientToolProcess.StartInfo.FileName, clientToolProcess.StartInfo.Arguments);
                        
                        clientToolProcess.Start();
                        // Waits until the client tool is ready for input before the wireless setup
                        // tool starts. It throws if the process has no message loop, which ends
                        // the method without restoring the default printer.
                        clientToolProcess.WaitForInputIdle();

                        string wifiSetupToolPath = Path.Combine(clientToolDir, @"WIFI\wifisetup\WifiSetupToolMain.exe");
                        // Two quoted arguments: the two-letter UI language and the model name,
                        // with its double quotes backslash-escaped.
                        arguments = $"\"{LanguageStringTwoLetter}\" \"{modelName?.Replace("\"", "\\\"")}\"";
                        var wifiSetupProcess = CreateProcess(wifiSetupToolPath, arguments);

                        Log.Debug("WifiSetupProcess StartInfo: {FileName} {Arguments}", wifiSetupProcess.StartInfo.FileName, wifiSetupProcess.StartInfo.Arguments);

                        wifiSetupProcess.Start();
                        // Blocks until the user closes the wireless setup tool.
                        wifiSetupProcess.WaitForExit();

                        // The client tool was started only to support the wireless setup tool, so
                        // it is ended once that tool exits.
                        clientToolProcess.Kill();
                    }

                    Log.Information("Setting the default printer {driver} back to the original", currentPrinterName);
                    SetDefaultPrinter(currentPrinterName);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error setting the wifi setup tool for printer {driver}", modelName);
            }
        }

        /// <summary>
        /// Redirecting standard input and output requires UseShellExecute to be false. The
        /// processes are hidden and get no console window. Callers must call Start themselves.
        /// </summary>
        protected System.Diagnostics.Process CreateProcess(string fileName = "", string arguments = "")
        {
            var process = new System.Diagnostics.Process
            {
                StartInfo =
                {
                    FileName = fileName,
                    Arguments = arguments,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                },
                EnableRaisingEvents = true
            };
            return process;
        }
    }
}
