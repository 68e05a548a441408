/*
 * Defines the exceptions raised when a native C++ module fails to load: a base type with a message
 * and optional inner exception, and a derived type that also carries a second, nested exception
 * raised while the first was being handled. The derived type keeps the primary failure in
 * InnerException and the later one in its own field. Its ToString prints both between start and
 * end markers. GetObjectData writes the nested exception under a key that its deserialization
 * constructor reads back.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Security;

// Exception classes

namespace NativeModuleLoad
{
    [Serializable]
    class ModuleLoadException : Exception
    {
        /// <summary>
        /// Message text for a second exception that follows the primary load failure; it ends with
        /// a newline.
        /// </summary>
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

        /// <summary>
        /// Deserialization constructor; all state comes from the base Exception data.
        /// </summary>
        protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context) {}

        public ModuleLoadException(string message, Exception innerException) : base(message, innerException) {}

        public ModuleLoadException(string message) : base(message) { }
    }

    [Serializable]
    class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// Placeholder 0 is the runtime type, 1 the message, 2 the primary (inner) exception text
        /// and 3 the nested exception text.
        /// </summary>
        const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        Exception mNestedException;
        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context) {
            string name = "NestedException";
            Type type = typeof(Exception) ;
            // Reads the nested exception under the same "NestedException" key that GetObjectData
            // writes, so renaming one side without the other breaks round-tripping.
            mNestedException = (Exception)info.GetValue(name, type);
            GC.KeepAlive(this);
        }
        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            mNestedException = nestedException;
        }

        // NOLINTNEXTLINE
        public Exception NestedException
        {
            // NOLINTNEXTLINE
            get
            {
                return mNestedException;
            }
            // NOLINTNEXTLINE
            set
            {
                mNestedException = value;
            }
        }

        // NOLINTNEXTLINE
        public override string ToString()
        {
            string inner, nested;
            // A missing inner or nested exception prints as an empty section between its markers
            // instead of throwing.
            if (InnerException != null)
                inner = InnerException.ToString();
            else
                inner = string.Empty;
            if (mNestedException != null)
                nested = mNestedException.ToString();
            else
                nested = string.Empty;

            object[] formatArgs = new object[4];
            
            Type type = GetType();
            formatArgs[0] = type;
            string message;
            if (Message != null)
                message = Message;
            else
                message = string.Empty;

            formatArgs[1] = message;
            string innerText;
            if (inner != null)
                innerText = inner;
            else
                innerText = string.Empty;

            formatArgs[2] = innerText;
            string nestedText;
            if (nested != null)
                nestedText = nested;
            else
                nestedText = string.Empty;

            formatArgs[3] = nestedText;
            string text = string.Format(formatString, formatArgs);
            GC.KeepAlive(this);
            return text;
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            Exception value;
            Type type = typeof(Exception);
            value = mNestedException;
            // Stored with declared type Exception so the deserialization constructor can fetch it
            // with the same type.
            info.AddValue("NestedException", value, type);
            GC.KeepAlive(this);
        }
    }
}
