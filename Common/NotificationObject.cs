/*
 * プロパティ変更を通知するクラスの基底
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrivaVo.Common
{
    public abstract class NotificationObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// 呼び出し元のプロパティ名で PropertyChanged を発行する
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // The null-conditional call skips raising when nobody has subscribed. Because of
            // CallerMemberName, a setter that passes no argument raises with its own property
            // name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
