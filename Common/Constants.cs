/*
 * 共通定数。各ファイルは using static で参照するだけなので、今は定数を持たない。
 */
namespace BrivaVo.Common
{
    public static class Constants
    {
    }
}
