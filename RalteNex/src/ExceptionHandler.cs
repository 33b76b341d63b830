/*
 * Holds an error reason and location; the catch blocks set Reason from the exception message
 * before they rethrow.
 */
using System;
using System.Data.SqlClient;
using RalteNex;

namespace RalteNex
{
    public class ExceptionHandler
    {
        private string reason, location;

        public ExceptionHandler() { }

        public string Reason
        {
            get { return reason; }
            set { reason = value; }
        }
        public string Location
        {
            get { return location; }
            set { location = value; }
        }
 

        public void logError(String strError)
        {
        }


    }
}
