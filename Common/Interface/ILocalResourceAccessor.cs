/*
 * ローカルリソース（テーブル）へのアクセス
 */
namespace BrivaVo.Common.Interface
{
    /// <summary>
    /// Every member is asynchronous and takes the table name as its first argument, title; the
    /// shape of each list argument follows ResourceList.
    /// </summary>
    public interface ILocalResourceAccessor
    {
        /// <summary>
        /// テーブルを用意し、構造が指定どおりなら true
        /// </summary>
        Task<bool> Initialize(string title, ResourceList primaryResourceLists, ResourceList resourceLists);

        Task<bool> CreateData(string title, ResourceList resourceLists);

        /// <summary>
        /// This overload takes a plain ResourceList. The JsonResourceList overload below is picked
        /// by argument type at compile time, so passing the wrong list type changes which update
        /// runs.
        /// </summary>
        Task<bool> UpdateData(string title, ResourceList particular, ResourceList resourceLists);

        /// <summary>
        /// JSON 列の中のキーを更新する
        /// </summary>
        Task<bool> UpdateData(string title, ResourceList particular, JsonResourceList resourceLists);

        Task<List<ResourceList>> ReadData(string title, ResourceList particular);

        Task<ResourceList> GetResourceTitle(string title);

        /// <summary>
        /// Changes the table's layout using three lists at once: one of items to drop, one of
        /// primary items to add and one of data items to add.
        /// </summary>
        Task<bool> UpdateResource(string title, ResourceList DropResourceLists, ResourceList AddResourceListsPrimary, ResourceList AddResourceListData);

        Task<bool> DeleteData(string title, ResourceList particular);
    }
}
