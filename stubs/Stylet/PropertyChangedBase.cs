// Stands in for the Stylet MVVM framework (not served by any registry here): PropertyChangedBase.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Stylet
{
    /// <summary>
    /// Base of the notifying classes. Events are raised on the caller's thread.
    /// </summary>
    public abstract class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the named property (the caller's name when omitted).
        /// </summary>
        protected void NotifyOfPropertyChange([CallerMemberName] string propertyName = "")
        {
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Raises PropertyChanged for the property named by the expression, e.g. () => Name.
        /// </summary>
        protected void NotifyOfPropertyChange<T>(Expression<Func<T>> property)
        {
            MemberExpression member = property.Body as MemberExpression ?? (property.Body as UnaryExpression)?.Operand as MemberExpression;
            if (member == null)
            {
                throw new ArgumentException("The expression must name a property, e.g. () => Name", nameof(property));
            }
            OnPropertyChanged(member.Member.Name);
        }

        /// <summary>
        /// Raises PropertyChanged; the Fody-woven setters call this.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
