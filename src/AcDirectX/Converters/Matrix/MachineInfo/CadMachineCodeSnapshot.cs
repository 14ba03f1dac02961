/*
 * Plain data holder for machine-code values gathered about the host, including a list of fixed
 * codes and the main board serial number.
 */
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;

namespace AcDirectX.Converters.Matrix.MachineInfo
{
    internal sealed class CadMachineCodeSnapshot
    {
        public string BrandMachineCode { get; set; }
        public string FullMachineCode { get; set; }
        public List<string> FixedMachineCodes { get; set; }
        public string MainBoardSerialNumber { get; set; }
    }
}
