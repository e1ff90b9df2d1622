/*
 * SQLiteAccessor のファイルの場所
 */
namespace BrivaVo.ConnectHub.Core.Interface.Model
{
    public interface ISQLiteAccessorInitializer
    {
        /// <summary>
        /// The folder path and the file name come back as two separate strings.
        /// </summary>
        string GetFolderPath();

        string GetDBFileName();
    }
}
