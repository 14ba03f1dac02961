// Stand-in for the CadAider.Shared library, which can't be had here. It holds only the types that
// AcDirectX's fields name, and no members, since nothing calls one.
namespace CadAider.Shared.Common
{
    public class CoreAotDeviceResult
    {
    }

    public class NativeStateGate
    {
    }
}

namespace CadAider.Shared.Shared.IConfigServiceeSub
{
    public interface IConfigService
    {
    }
}
