using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace SeldaLix
{
	/// <summary>
	/// Base of the view-model classes: raises PropertyChanged with the name taken from a property
	/// expression, e.g. RaisePropertyChanged(() => Status).
	/// </summary>
	public abstract class BaseNotify : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged<T>(Expression<Func<T>> property)
		{
			var handler = PropertyChanged;
			if (handler == null) return;
			var body = property.Body as MemberExpression ?? (MemberExpression)((UnaryExpression)property.Body).Operand;
			handler(this, new PropertyChangedEventArgs(body.Member.Name));
		}
	}
}
