namespace NutanixPlugin.V3.Objects
{
    using System.Collections.Generic;
    /*
     {
            "code":<error_code>,
            "state":<either 'ERROR' or 'INVALID_INPUT'>,
            "message_list":[
                {
                    "reason":<Reason for failure>,
                    "message":"Error Message"
                }
            ]
        }
     */
    public class ResponseOfErrorV3
    {
        public int code { get; set; }
        public string state { get; set; }
        /// <summary>
        /// Null when the body omits message_list; check it before reading the first message.
        /// </summary>
        public List<MessageList> message_list { get; set; }
    }
}
