using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelveRio.DataBuild.UI.ViewModels
{
    /// <summary>
    /// Base cho mọi ViewModel trong feature Data Build. Cung cấp:
    /// - INotifyPropertyChanged (qua PropertyChanged event).
    /// - Set&lt;T&gt; helper: tự so sánh giá trị cũ vs mới, nếu khác thì gán + raise PropertyChanged.
    ///   Lý do giữ Set&lt;T&gt; ở base thay vì trong ViewModel: nhiều VM cùng dùng pattern
    ///   "raise + return true/false" sẽ lặp 5 dòng/property.
    ///
    /// VM concrete kế thừa và expose properties dạng:
    ///   public string FileName { get => _fileName; set => Set(ref _fileName, value); }
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raise PropertyChanged cho 1 property bất kỳ (protected để các VM có thể broadcast
        /// thủ công khi computed properties đổi).
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // The name may be null when called outside a property; WPF treats a null or empty name
            // as "all properties changed".
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Helper set backing field + raise PropertyChanged. Trả về true nếu giá trị thực sự đổi;
        /// false nếu giữ nguyên (no-op).
        ///
        /// Pattern dùng:
        ///   private string _fileName;
        ///   public string FileName { get =&gt; _fileName; set =&gt; Set(ref _fileName, value); }
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Object.Equals handles nulls on both sides, so assigning null over null is a no-op
            // and never raises; value types are boxed for the comparison.
            if (Equals(field, value))
                return false;

            // The field is assigned before the event is raised so handlers that read the property
            // already see the new value.
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }
}
