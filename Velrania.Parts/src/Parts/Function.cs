/*
 * Base class for the computation functions wired into the graph. A subclass marks its argument
 * properties with InputProperty or RequiredInputProperty, overrides Evaluate, and publishes its
 * result by assigning Value. Assigning Value raises PropertyChanged for "Value" only when the
 * stored reference changes. The signature is built by reflection from the type name and the marked
 * input properties, and it is cached. AssertArgumentType lets Evaluate reject arguments of the
 * wrong type, with an error message that quotes that signature.
 */
using System;
using System.Collections.Generic;

using System.ComponentModel;
using System.Reflection;
using ComponentArt.Win.DataVisualization.Utils;
using Parts;
using Velrania.Data;

namespace Velrania.Parts
{
    public class Function : ICanEvaluate, INotifyPropertyChanged
    {
        public string Signature
        {
            get
            {
                // The signature is built once, on first read, and then reused. For a class Sum
                // with inputs A and B it becomes "Sum(A,B)". With no inputs, TrimEnd has no
                // trailing comma to remove, so the result is "Sum()".
                if (signature == null)
                {
                    signature = this.GetType().Name + "(";
                    foreach (var name in this.InputPropertyNames)
                        signature += name + ",";
                    signature = signature.TrimEnd(',') + ")";
                }
                return signature;
            }
        }

        public virtual void Evaluate()
        {
            // The base implementation throws, so a subclass that does not override Evaluate fails
            // as soon as the graph evaluates it.
            throw new Exception("Type '" + this.GetType().Name + "' should override 'void Evaluate()'.");
        }

        [OutputProperty]
        public object Value
        {
            get
            {
                return currentValue;
            }
            set
            {
                // The comparison is reference equality on object. Assigning the same reference
                // raises nothing. A freshly boxed value type is always a new reference, so it
                // always raises the event, even when it equals the previous content.
                if (value != currentValue)
                {
                    currentValue = value;
                    if (propertyChanged != null)
                        propertyChanged(this, valueChangedEventArguments);
                }
            }
        }

        /// <summary>
        /// Lets subclasses announce changes to other properties. Unlike Value, it allocates new
        /// event arguments on every call.
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName)
        {
            if (propertyChanged != null)
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public IEnumerable<string> InputPropertyNames
        {
            get
            {
                // Only public properties are scanned, in the order reflection returns them, and
                // that order fixes the order of names in Signature. Attribute types are matched
                // exactly, so only these two attribute classes count as inputs.
                System.Reflection.PropertyInfo[] props = this.GetType().GetProperties();
                foreach (PropertyInfo prop in props)
                {
                    var attributes = prop.GetCustomAttributes(false);
                    foreach (var attr in attributes)
                        if(attr.GetType() == typeof(InputPropertyAttribute) || attr.GetType() == typeof(RequiredInputPropertyAttribute))
                            yield return prop.Name;
                }
            }
        }

        #region Utils

        /// <summary>
        /// Refers to the same SpecialValue.Undefined sentinel that IsDefined compares against.
        /// </summary>
        public static object undefinedValue = SpecialValue.Undefined;

        public bool IsDefined(object value)
        {
            // The test is a reference comparison against the sentinel, so null counts as defined
            // here.
            return value != SpecialValue.Undefined;
        }

        public bool IsUndefinedOrNull(object value)
        {
            // Returns true both for the Undefined sentinel and for null.
            return !IsDefined(value) || value == null;
        }
        #endregion //Utils

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // Lock-free subscribe: read the current delegate, build the combined delegate, and
                // install it with CompareExchange only if the field still holds what was read. If
                // another thread changed the field in between, the loop retries with the newer
                // value.
                PropertyChangedEventHandler oldHandler;
                PropertyChangedEventHandler currentHandler = propertyChanged;
                do
                {
                    oldHandler = currentHandler;
                    PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Combine(oldHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref propertyChanged, newHandler, oldHandler);
                } while (currentHandler != oldHandler);
            }
            remove
            {
                PropertyChangedEventHandler oldHandler;
                PropertyChangedEventHandler currentHandler = propertyChanged;
                // Same retry loop as add, but it removes the handler. Removing a handler that was
                // never added leaves the delegate unchanged.
                do
                {
                    oldHandler = currentHandler;
                    PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Remove(oldHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref propertyChanged, newHandler, oldHandler);
                } while (currentHandler != oldHandler);
            }
        }

        #endregion INotifyPropertyChanged Members
        //-----------------------------------------------------------------------------
        private string signature;
        private PropertyChangedEventHandler propertyChanged = null;
        private object currentValue = undefinedValue;
        /// <summary>
        /// One argument object is shared by every Value change notification, so raising the event
        /// allocates nothing.
        /// </summary>
        private readonly PropertyChangedEventArgs valueChangedEventArguments = new PropertyChangedEventArgs("Value");
        //-----------------------------------------------------------------------------

        protected void AssertArgumentType(string argumentName, object argument, params Type[] types)
        {
            // The argument passes if it is an instance of one of the types, a class it derives from
            // or an interface it implements. A null argument passes when TypeExt.IsClass reports
            // the type as a class.
            foreach (var type in types)
                if ((argument == null && TypeExt.IsClass(type)) || 
                     (argument != null && (argument.GetType() == type || type.IsInstanceOfType(argument))))
                    return;
           
            // For types Int32 and Double the message names "one of Int32,Double". For a single
            // type it names just that type.
            string typeName = types.Length>1?"one of ":"";
            foreach (var type in types)
                typeName += type.Name + ",";
            typeName = typeName.TrimEnd(',');
            throw new Exception("Argument '" + argumentName + ", in function '" + Signature + "' is not " + typeName);
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class InputPropertyAttribute : Attribute
    {
    }

    public class RequiredInputPropertyAttribute : InputPropertyAttribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutputPropertyAttribute : Attribute
    {
    }

}
