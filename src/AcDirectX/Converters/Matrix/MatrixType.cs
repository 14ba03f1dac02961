/*
 * Authorization kinds; 未授权 is value zero and Vector3Ex's starting state.
 */
namespace AcDirectX.Converters.Matrix
{
    public enum MatrixType
    {
        未授权,
        机器码授权,
        限时加密狗,
        限时授权,
        试用期,
        部分授权,
        账户授权
    }
}
