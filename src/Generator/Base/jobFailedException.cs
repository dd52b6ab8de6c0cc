/*
 * Signals a failed job stage. The integer return code is set separately through SetReturncode
 * after construction and is 0 if never set.
 */
using System;

namespace ElraTec.Generator.Base
{
    internal class JobFailedException : Exception
    {
        int s32Code;

        public JobFailedException(string message)
            : base(message)
        {

        }
        public void SetReturncode(int s32Value)
        {
            s32Code = s32Value;
        }
        public int GetReturncode()
        {
            return s32Code;
        }
    }
}
