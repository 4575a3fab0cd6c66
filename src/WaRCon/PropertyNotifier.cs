using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace WaRCon
{
    /// <summary>
    /// Raises PropertyChanged for the property the expression reads, with the object it is read
    /// from as the sender.
    /// </summary>
    public static class PropertyNotifier
    {
        public static void Notify<T>(PropertyChangedEventHandler handler, Expression<Func<T>> property)
        {
            if (handler == null)
                return;
            MemberExpression member = (MemberExpression)property.Body;
            object sender = ((ConstantExpression)member.Expression).Value;
            handler(sender, new PropertyChangedEventArgs(member.Member.Name));
        }
    }
}
