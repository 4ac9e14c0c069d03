using System;

namespace RUISDK_5_6_0
{
    /**
	 * Struct represents the error information of exceptions in the reach out interface. className represents
	 * the class name of the exception. methodName represents the method name of the exception. exceptionMessage
	 * represents the message of the exception. stackTrace represents the stack trace of the exception.
	 */
    public struct RUIExceptionEvent
    {
        //this class contains four fields
        public String className;
        /// <summary>
        /// Fields are public and mutable, so a copy can be changed without touching the original.
        /// </summary>
        public String methodName;
        public String exceptionMessage;
        public String stackTrace;
        
        /// <summary>
        /// All four fields are copied as given, so null strings are kept rather than replaced.
        /// </summary>
        public RUIExceptionEvent(String className, String methodName, String exceptionMessage, String stackTrace)
        {
            this.className = className;
            this.methodName = methodName;
            this.exceptionMessage = exceptionMessage;
            this.stackTrace = stackTrace;
        }

        /**
		 * Copy constructor.
		 *
		 * @param o the instance to be copied.
		 */
        public RUIExceptionEvent(RUIExceptionEvent o)
        {
            // The copy matches plain struct assignment: the strings are shared rather than
            // duplicated, which is harmless because strings are immutable.
            className = o.className;
            methodName = o.methodName;
            exceptionMessage = o.exceptionMessage;
            stackTrace = o.stackTrace;
        }
    }
}
