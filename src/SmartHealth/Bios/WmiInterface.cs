/*
 * Wraps a BIOS WMI method interface in root\wmi. The constructor first checks whether the
 * interface class has instances. If it does, the constructor caches one instance and the class
 * used to build input packets, and records the outcome in SupportedSystem. ExecuteWmiMethod packs
 * a command, its type, size and payload with a fixed signature into a new input object. It then
 * invokes the method whose name is chosen by the expected output size, and maps the BIOS return
 * code or any exception to a boolean. On success it copies out the returned data. It relies on the
 * cached objects, which are set up only when SupportedSystem is true.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using log4net;
using Microsoft.Win32;

namespace IXVEVO.SmartHealth.Bios
{
    public class WmiInterface
    {
        private const int S_OK = 0;
        /// <summary>
        /// The standard COM E_FAIL HRESULT; unchecked is needed because the value exceeds int's
        /// positive range and is stored as a negative int.
        /// </summary>
        private const int E_FAIL = unchecked((int)0x80004005);

        private static readonly ILog LOG = LogManager.GetLogger(typeof(WmiInterface));

        private ManagementClass m_mcBDataIn;
        private ManagementObject m_moBIntM;

        /// <summary>
        /// Fixed four-byte signature written into the Sign field of every input packet.
        /// </summary>
        private readonly byte[] m_abySign = new byte[] { Convert.ToByte('S'), Convert.ToByte('E'), Convert.ToByte('C'), Convert.ToByte('U') };
        
        public WmiInterface() => InitMgmtClassObjects();

        public bool SupportedSystem { get; private set; } = false;

        private bool IsHpBiosWmiSupported()
        {
            bool ret = false;

            try
            {
                var scope = new ManagementScope(@"\\.\root\WMI");
                var query = new ObjectQuery("SELECT * FROM hpqBIntM");
                var moSearch = new ManagementObjectSearcher(scope, query);
                var moReturn = moSearch.Get();
                // Any instance of the interface class counts as support; a ManagementException,
                // such as for an unknown class, yields false.
                if (moReturn.Count > 0)
                    ret = true;
            }
            catch (ManagementException ex)
            {
                LOG.Info("ManagementException Has occurred: " + ex.Message);
                ret = false;
            }

            return ret;
        }

        private bool InitMgmtClassObjects()
        {
            // Runs the probe first so the object lookups below are attempted only on systems that
            // expose the class.
            SupportedSystem = IsHpBiosWmiSupported();
            try
            {
                if (SupportedSystem)
                {
                    var path = new ManagementPath();
                    // hpqBIntM
                    path.ClassName = "hpqBIntM";
                    path.NamespacePath = @"root\wmi";
                    var moClass = new ManagementClass(path);

                    ManagementObjectCollection moCollection = moClass.GetInstances();
                    // If several instances exist, each is fetched and the last one is kept as the
                    // target for method calls.
                    foreach (ManagementObject mo in moCollection)
                    {
                        m_moBIntM = mo;
                        m_moBIntM.Get();
                    }

                    // hpqBDataIn
                    path = new ManagementPath();
                    path.ClassName = "hpqBDataIn";
                    path.NamespacePath = @"root\wmi";
                    m_mcBDataIn = new ManagementClass(path);
                }
                else
                    LOG.Info("This PC does not support IXVEVO BIOS WMI calls");
            }
            catch (ManagementException ex)
            {
                LOG.Info("ManagementException Has occurred: " + ex.Message);
                // A failure here overrides an earlier positive probe, so SupportedSystem stays
                // true only when setup finished without a management error.
                SupportedSystem = false;
            }
            return SupportedSystem;
        }



        public bool ExecuteWmiMethod(BiosCommands cmd, uint cmdType, uint sizeIn, SizeOut sizeOut, byte[] dataIn, out byte[] dataOut)
        {
            int iRet = S_OK;

            // set default return data if failed.
            dataOut = null;

            try
            {
                ManagementObject dataInObj = m_mcBDataIn.CreateInstance();
                LOG.Debug($"ExecuteWmiMethod Command: {cmd} Type: {cmdType}");
                dataInObj["Sign"] = m_abySign;
                dataInObj["Command"] = (uint)cmd;
                dataInObj["CommandType"] = cmdType;
                dataInObj["Size"] = sizeIn;
                dataInObj["hpqBData"] = dataIn;

                // The output size selects the method, so a SizeOut whose numeric value is 4
                // invokes hpqBIOSInt4.
                string sInterface = "hpqBIOSInt" + (uint)sizeOut;
                ManagementBaseObject inParams = m_moBIntM.GetMethodParameters(sInterface);
                inParams["InData"] = dataInObj;

                ManagementBaseObject outParams = m_moBIntM.InvokeMethod(sInterface, inParams, null);
                ManagementBaseObject results = (ManagementBaseObject)outParams["OutData"];

                // A nonzero BIOS return code becomes E_FAIL; only zero with no exception makes the
                // method return true.
                uint iReturnCode = (uint)results["rwReturnCode"];
                if (iReturnCode == 0)
                {
                    LOG.Debug($"Return code: {iReturnCode} (0x{iReturnCode.ToString("X4")})");
                    // if SizeOut is none then we are good as it's a query and no data is expected
                    if (sizeOut != SizeOut.SIZE_0)
                    {
                        // Clone gives the caller its own array, independent of the WMI result
                        // object.
                        dataOut = (byte[])((byte[])results["Data"]).Clone();
                        if (dataOut != null)
                            LOG.Debug("Data was successfuly retrieved from the BIOS. Size: " + dataOut.Length.ToString());
                        else
                        {
                            LOG.Error("Expected data from BIOS but none received.");
                        }
                    }
                }
                else
                {
                    LOG.Error($"WMI command failed. Command: {cmd} Type: {cmdType} ReturnCode: {iReturnCode} (0x{iReturnCode.ToString("X4")})");
                    iRet = E_FAIL;
                }
            }
            catch (COMException ex)
            {
                // COM and management errors keep their own code for the log, but any non-zero code
                // still makes the method return false.
                iRet = ex.ErrorCode;
                LOG.Error($"Execute WMI Method - Error: {iRet}");
            }
            catch (ManagementException ex)
            {
                // ErrorCode here is a ManagementStatus value cast to int.
                iRet = (int)ex.ErrorCode;
                LOG.Error($"Execute WMI Method - Error: {iRet}");
            }
            catch (Exception)
            {
                iRet = E_FAIL;
                LOG.Error($"Execute WMI Method - Error: {iRet}");
            }
            return iRet == S_OK;
        }
    }
}
