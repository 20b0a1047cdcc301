using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace SeldaLix.SIP.MvvmLevel
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged for a property named by a lambda,
    /// e.g. RaisePropertyChanged(() => Enabled).
    /// </summary>
    public class BaseNotify : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(ExtractPropertyName(property)));
        }

        public static string ExtractPropertyName<T>(Expression<Func<T>> property)
        {
            var body = property.Body;
            if (body is UnaryExpression)
                body = ((UnaryExpression)body).Operand;
            return ((MemberExpression)body).Member.Name;
        }
    }
}
