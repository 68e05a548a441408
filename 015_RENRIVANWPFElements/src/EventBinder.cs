/*
 * Forwards a CLR event or a routed event raised on an element to an Action or an ICommand.
 * BindEvent finds a public instance event by name through reflection. It then attaches a delegate
 * that CreateDelegate generates at run time so that it matches that event's handler signature.
 * BindRoutedEvent attaches a plain RoutedEventHandler instead. Both paths end in Execute, which
 * passes CommandParameter on. Dispose detaches only the handler added by BindEvent.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Reflection.Emit;
using System.Windows.Input;

namespace RENRIVAN.WPFElements
{
    public class EventBinder : IDisposable
    {
        /// <summary>
        /// Backing field for Action; when set, Execute calls it instead of the command.
        /// </summary>
        Action<object> action;
        ICommand command;
        bool disposed;

        /// <summary>
        /// Generates a method whose first parameter is bound to methodInvoker, so the returned
        /// delegate has exactly the event's handler signature whatever that signature is.
        /// </summary>
        public static Delegate CreateDelegate(Type eventHandlerType, MethodInfo methodToInvoke, object methodInvoker)
        {
            var eventMethod = eventHandlerType.GetMethod("Invoke");
            // Only void handlers are accepted, because the generated method returns no value.
            if (eventMethod.ReturnParameter.ParameterType != typeof(void))
                throw new ApplicationException(
                    "Delegate has a return type. This only supprts event handlers that are void");

            var eventMethodParams = eventMethod.GetParameters();
            // One slot more than the event's parameters for the invoker; for EventHandler(object,
            // EventArgs) this gives [invoker type, object, EventArgs].
            var paramTypes = new Type[eventMethodParams.Length+1];
            paramTypes[0] = methodInvoker.GetType();
            for (var i = 0; i < eventMethodParams.Length; i++)
                paramTypes[i+1] = eventMethodParams[i].ParameterType;

            // Passing EventBinder as owner lets the dynamic method be associated with this type;
            // the invoker fills parameter 0 when the delegate is created below.
            var handler = new DynamicMethod("", null, paramTypes, typeof(EventBinder));
            var generator = handler.GetILGenerator();
            LocalBuilder parameters = generator.DeclareLocal(typeof(object[]));

            // The array has n+1 elements; index 0 is never written and stays null, so event
            // argument k lands at index k+1.
            generator.Emit(OpCodes.Ldc_I4, eventMethodParams.Length + 1);
            generator.Emit(OpCodes.Newarr, typeof(object));
            generator.Emit(OpCodes.Stloc, parameters);

            // Argument index i starts at 1 because argument 0 is the bound invoker, not an event
            // argument.
            for (var i = 1; i < eventMethodParams.Length + 1; i++)
            {
                generator.Emit(OpCodes.Ldloc, parameters);
                generator.Emit(OpCodes.Ldc_I4, i);
                generator.Emit(OpCodes.Ldarg, i);
                // Stelem_Ref stores object references, so value-type arguments must be boxed
                // first.
                if (paramTypes[i].IsValueType)
                    generator.Emit(OpCodes.Box, paramTypes[i]);
                generator.Emit(OpCodes.Stelem_Ref);
            }

            generator.Emit(OpCodes.Ldloc, parameters);
            generator.Emit(OpCodes.Ldarg_0);
            generator.EmitCall(OpCodes.Call, methodToInvoke, null);
            generator.Emit(OpCodes.Pop);

            generator.Emit(OpCodes.Ret);

            return handler.CreateDelegate(eventHandlerType, methodInvoker);
        }

        /// <summary>
        /// A null name returns without binding anything; an unknown event name throws instead.
        /// </summary>
        public void BindEvent(DependencyObject owner, string eventName)
        {
            if (eventName == null)
                return;

            EventName = eventName;
            Owner = owner;
            Event = Owner.GetType().GetEvent(EventName, BindingFlags.Instance | BindingFlags.Public);

            if (Event == null)
                throw new InvalidOperationException(string.Format("Could not resolve event name {0}", EventName));

            // Routes the event to this instance's Execute through a delegate built for the event's
            // own handler type.
            EventHandler = CreateDelegate(Event.EventHandlerType, typeof(EventBinder).GetMethod("Execute", BindingFlags.Public | BindingFlags.Instance), this);
            Event.AddEventHandler(Owner, EventHandler);
        }

        /// <summary>
        /// This handler is not stored, so Dispose does not remove it.
        /// </summary>
        public void BindRoutedEvent(DependencyObject owner, RoutedEvent routedEvent)
        {
            (owner as FrameworkElement).AddHandler(routedEvent, new RoutedEventHandler(this.OnRoutedEvent));
        }

        void OnRoutedEvent(object sender, RoutedEventArgs args)
        {
            Execute();
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls harmless; Event is null when BindEvent never
            // ran.
            if (!disposed)
            {
                if (Event != null)
                    Event.RemoveEventHandler(Owner, EventHandler);
                disposed = true;
            }
        }

        /// <summary>
        /// An Action takes precedence; the command runs only if CanExecute allows it, and nothing
        /// happens when neither is set.
        /// </summary>
        public void Execute()
        {
            if (action != null)
            {
                action(CommandParameter);
            }
            else
            {
                if (command != null && command.CanExecute(CommandParameter))
                    command.Execute(CommandParameter);
            }
        }

        public Action<object> Action { get { return action; } set { action = value; } }
        public ICommand Command { get { return command; } set { command = value; } }
        public object CommandParameter { get; set; }
        public EventInfo Event { get; private set; }
        public Delegate EventHandler { get; private set; }
        public string EventName { get; private set; }
        public DependencyObject Owner { get; private set; }
    }
}
