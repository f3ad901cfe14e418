/*
 * Shapes for one invitation response entry: a numeric status with a nested result holding a
 * message, code, errors and data. Also holds an email-and-message pair.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace telviRio.integrator
{
    public class InvitationResponseEntry
    {
        /// <summary>
        /// HandleInvitation counts only 200 as a successful invite.
        /// </summary>
        public int status { get; set; }

        public Result result { get; set; }
        public class Result
        {
            public string message { get; set; }
            public string code { get; set; }
            public List<string> validationErrors { get; set; }
            public string @namespace { get; set; }
            public List<object> data { get; set; }
        }

    }

    public class InvitationResultPreparedData
    {
        public string email { get; set; }
        public string message { get; set; }
        public InvitationResultPreparedData() { }
    }
}
