/*
 * Carries an integer code and message text, both as settable properties.
 */
namespace DalvaTix.Models
{
    public class FillTrackAPIResponse
    {
        public int code
        {
            get;
            set;
        }
        public string message
        {
            get;
            set;
        }
    }
}
