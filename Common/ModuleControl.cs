/*
 * モジュールコントロールの基底。DLLManager はダウンロードした DLL からこの型の sealed なサブクラスを探して生成し、
 * GetUpdateDeviceTwinMethod / GetDirectMethodRegisterMethod を持っていればクラウド側の関数を渡す。
 */
namespace BrivaVo.Common
{
    public abstract class ModuleControl
    {
    }
}
