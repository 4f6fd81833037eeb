/*
 * SetProperty stores a new value and raises PropertyChanged under the calling property's name,
 * which CallerMemberName supplies.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace officeai_server_app
{
    /// <summary>
    /// 视图模型基类，属性改变时通知界面。
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Equal values return early with no event. Classes without an Equals override compare
            // by reference.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
