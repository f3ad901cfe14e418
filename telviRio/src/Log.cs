/*
 * Writes each log message to standard error, setting the console to UTF-8 on every call; init does
 * nothing.
 */
using System;
using System.Data.OleDb;

namespace telviRio
{
    public class Log
    {
        public static void init()
        {}

        public static void LogMsg(String message)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Console.Error.WriteLine(message);
        }
    }
}
