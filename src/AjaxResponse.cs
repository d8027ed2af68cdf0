/*
 * Holds a success flag, message text and optional returned object together.
 */
namespace WCFClientSecure
{
    public class AjaxResponse
    {
        public bool Success { get; set; }
        public string Mensaje { get; set; }
        public object ReturnedObject { get; set; }
    }
}
