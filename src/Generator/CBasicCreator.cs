/*
 * Declares the factory step: each Create call returns one new CObjectBase.
 */
using ElraTec.Factory;

namespace ElraTec.Generator
{
     abstract class CBasicCreator
    {
        public abstract CObjectBase Create();
    }
}
