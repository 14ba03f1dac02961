/*
 * Mutable bag of registration and machine code strings; only SavedRegisterCode starts non-null, as
 * an empty string.
 */
namespace AcDirectX.Converters.Matrix
{
    public class MyPosition
    {
        public string SavedRegisterCode { get; set; } = "";
        public string MachineCode { get; set; }
        public string AuthorizationCode { get; set; }
        public string MachineOnlyCode { get; set; }
        public string Package { get; set; }
        public string Jie { get; set; }
        public string Kong { get; set; }
    }
}
