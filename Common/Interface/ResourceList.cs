/*
 * ローカルリソースの項目の並び。Title が列名、DataType が列の型、Data が値（または既定値）、
 * SubTitle が JSON 列の中のキーのパスを表す。
 */
namespace BrivaVo.Common.Interface
{
    /// <summary>
    /// Data has no setter but the list itself can be changed, so callers fill it by adding Resource
    /// items; a new instance starts empty.
    /// </summary>
    public class ResourceList
    {
        public class Resource
        {
            public string Title { get; set; } = string.Empty;

            public string DataType { get; set; } = string.Empty;

            /// <summary>
            /// Typed as object? so any value, including null, fits here; what it means depends on
            /// DataType.
            /// </summary>
            public object? Data { get; set; }

            public string SubTitle { get; set; } = string.Empty;
        }

        public List<Resource> Data { get; } = new List<Resource>();
    }

    /// <summary>
    /// JSON 列の中のキーを更新するための項目の並び
    /// </summary>
    public class JsonResourceList
    {
        /// <summary>
        /// Reuses ResourceList.Resource so both lists share one item type.
        /// </summary>
        public List<ResourceList.Resource> Data { get; } = new List<ResourceList.Resource>();
    }
}
