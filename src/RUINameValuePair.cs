using System;

namespace RUISDK_5_6_0
{
    /**
	 * Struct represents name and value pairs.
	 */
    public struct RUINameValuePair
    {
        //the name and value
        public String name;
        public String value;
        public RUINameValuePair(String name, String value)
        {
            this.name = name;
            this.value = value;
        }

        /**
		 * Copy constructor.
		 *
		 * @param o the instance to be copied.
		 */
        public RUINameValuePair(RUINameValuePair o)
        {
            // Both strings are shared with the source; being immutable, the copy stays
            // independent.
            name = o.name;
            value = o.value;
        }
    }


    /**
	 * Represent the exception raised by SDK.
	 */
    [Serializable]
	public class RUISDKCreationException : Exception
	{
		/// <summary>
		/// Only a message is carried; no inner exception is attached.
		/// </summary>
		public RUISDKCreationException(String message) : base(message) { }
	}
}
