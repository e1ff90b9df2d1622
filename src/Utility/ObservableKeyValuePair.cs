/*
 * ObservableDictionary が CollectionChanged で通知する要素
 */
namespace BrivaVo.ConnectHub.Core.Utility
{
    /// <summary>
    /// Both properties are get-only, so a listener cannot reassign the key or value it receives in
    /// an event.
    /// </summary>
    public class ObservableKeyValuePair<TKey, TValue>
    {
        public ObservableKeyValuePair(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; }

        public TValue Value { get; }
    }
}
