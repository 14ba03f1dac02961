/*
 * Static holder for a shared Vector3Ex and a config service.
 */
using AcDirectX.Converters.Matrix;
using CadAider.Shared.Shared.IConfigServiceeSub;

namespace AcDirectX.DI
{
    public class DiDemo
    {
        private static readonly Vector3Ex _vector3Ex;
        private static IConfigService configService;
    }
}
