/*
 * Routes console logging through one shared static level. Errors always print, warnings need level
 * 1 or more, Info needs 2 or more and Info2 needs 3 or more. Warnings print in yellow and errors
 * in red through the color overload of Log; plain messages go to Console.WriteLine.
 */
using System;
using System.Runtime.CompilerServices;

namespace ElraTec
{
    class CDebug
    {
        /// <summary>
        /// The default of 0 shows only errors. SetMode changes the level for every caller in the
        /// process.
        /// </summary>
        static private int s32DebugMode = 0;

        static public void SetMode(int s32Value)
        {
            s32DebugMode = s32Value;
        }

        static public int GetMode()
        { 
            return s32DebugMode;
        }

        static public void Info2(string strMessage, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string caller = null)
        {
            if (s32DebugMode > 2)
                Log(" I: " + strMessage);
        }

        static public void Info(string strMessage, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string caller = null)
        {
            if (s32DebugMode > 1)
                Log(" I: " + strMessage);
        }

        static public void Warn(string strMessage, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string caller = null)
        {
            if (s32DebugMode > 0)
                Log("W: " + strMessage, ConsoleColor.Yellow);
        }

        static public void Error(string strMessage, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string caller = null)
        {
            Log(" E: " + strMessage, ConsoleColor.Red);
        }

        static public void Log(string strMessage)
        {
            Console.WriteLine(strMessage);
        }

        static public void Log(string strMessage, ConsoleColor color, bool bNoNewLine = false)
        {
            Console.ForegroundColor = color;
            Console.Write(strMessage);
            if (!bNoNewLine)
                Console.Write( "\n");
            // Resetting after each write keeps later plain output from taking on the color.
            Console.ResetColor();
        }

        /// <summary>
        /// Passing true writes without a line break so a later call can finish the same line, as
        /// the build progress output does.
        /// </summary>
        static public void Log(string strMessage, bool bNoNewLine = false)
        {
            if (bNoNewLine)
            {
                Console.Write(strMessage);
            }
            else
            {
                Log( strMessage );
            }
        }
    }
}
