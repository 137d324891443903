using System;
using System.Collections.Generic;
using System.Linq;

namespace PhotoInsightInstaller
{
    /// <summary>
    /// Use me to send messages to other ViewModels. Yep! ViewModels communicating with each other :o)
    /// </summary>
    public class Messenger
    {
        /// <summary>
        /// Created on first read of Instance. Objects built with the public constructor keep their
        /// own registrations apart from it.
        /// </summary>
        private static Messenger instance;
        /// <summary>
        /// Keyed by the static message type. Each list only holds callbacks registered for that
        /// exact type.
        /// </summary>
        private Dictionary<Type, List<ActionWrapper>> messageMap;

        /// <summary>
        /// Singleton instance. We defer
        /// instantiation until it's actually requested for the first time.
        /// </summary>
        public static Messenger Instance
        {
            get
            {
                if (instance == null)
                    instance = new Messenger();
                return instance;
            }
        }

        /// <summary>
        /// Default ctor.
        /// </summary>
        public Messenger()
        {
            messageMap = new Dictionary<Type, List<ActionWrapper>>();
        }

        /// <summary>
        /// Register a callback for a specific message type. We'll use this to send messages
        /// that then get consumed into an 'action'. <see cref="https://msdn.microsoft.com/library/system.action(v=vs.100).aspx"/>
        /// </summary>
        /// <typeparam name="T">The message type to send.</typeparam>
        /// <param name="callback">Action callback to invoke.</param>
        /// <example>
        /// You have a view model and you want to talk to another view model. So they subscribe to the Messenger instance
        /// and pass in a callback.
        /// </example>
        ///
        /// <example>
        /// Inside the ctor for view model A, call:
        ///     <code>
        ///         Messenger.Instance.Register<CloseApplicationMessage>(message => Close());
        ///     </code>
        ///
        /// Register this class with Messenger into a message type of 'SomethingMessage' and when the ever
        /// we get this message type, invoke this method ('Close').
        ///
        ///  Once the message is delivered, within Window, call:
        ///     <code>
        ///         Messenger.Instance.Send(new CloseApplicationMessage("file blah blah"));
        ///     </code>
        ///
        /// which tells method to close to be called.
        /// </example>
        public void Register<T>(Action<T> callback)
            where T : IMessage
        {
            var type = typeof(T);

            List<ActionWrapper> values;
            // The first registration for a type creates its list. After that, callbacks are
            // appended, and the same callback registered twice is invoked twice.
            if (!messageMap.TryGetValue(type, out values))
            {
                messageMap[type] = new List<ActionWrapper> { new ActionWrapper(callback) };
            }
            else
            {
                values.Add(new ActionWrapper(callback));
            }
        }

        /// <summary>
        /// Do the reverse of register and unregister the registration.
        /// </summary>
        /// <typeparam name="T">Message type to unregister from.</typeparam>
        /// <param name="callback">The callback to unregister.</param>
        public void Unregister<T>(Action<T> callback)
            where T : IMessage
        {
            var type = typeof(T);

            List<ActionWrapper> values;
            if (messageMap.TryGetValue(type, out values))
            {
                // Removes every copy of the callback. Delegates are equal only when they share the
                // same target and method. An unknown type or callback changes nothing.
                values.RemoveAll(x => Equals(x.Action, callback));
            }
        }

        /// <summary>
        /// Send a message out. This will call all Action's back and invoke their callback.
        /// </summary>
        /// <typeparam name="T">The message type to send.</typeparam>
        /// <param name="message">The message instance we want to send. We'll call the message instance and pass into the Action callback's</param>
        /// <example>
        ///     <code>
        ///         Messenger.Instance.Send(new CloseApplicationMessage("file blah blah"));
        ///     </code>
        ///
        /// Remember: this will call any ViewModel's that we will send a message to.
        /// </example>
        public void Send<T>(T message)
            where T : IMessage
        {
            // Give me a list of all the callback's that match what we're listening to.
            var type = typeof(T);
            // Matches on typeof(T), not on the message's runtime type, so Send<IMessage> only
            // reaches Register<IMessage>. The cast holds because callbacks are stored under
            // typeof(T). ToList copies the callbacks first, so a callback may register or
            // unregister during Send. An exception in one callback stops the rest.
            messageMap.Where(x => x.Key == type).SelectMany(x => x.Value).ToList().ForEach(x => ((Action<T>)x.Action).Invoke(message));
        }

        /// <summary>
        /// Holds the delegate as object so one map can keep Action&lt;T&gt; for many different T.
        /// </summary>
        private class ActionWrapper
        {
            public ActionWrapper(object action)
            {
                Action = action;
            }

            public object Action { get; }
        }
    }
}
