/*
 * Defines an abstract contract whose subclasses handle a sized, positioned message, close, and
 * report readiness as an int.
 */
namespace RUISDK_5_6_0
{
    public abstract class RUIReachOutHandler
    {
        
        public abstract void Handle(string width, string height, int position, string message);
        
        public abstract void Close();
        /// <summary>
        /// The meaning of the returned int is left to each subclass.
        /// </summary>
        public abstract int GetReadyForNext();

        //Constructor
        public RUIReachOutHandler()
        {
        }

        //Destructor
        ~RUIReachOutHandler()
        {
        }

    }
}
