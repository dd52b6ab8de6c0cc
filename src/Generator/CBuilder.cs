/*
 * Creates a T through its parameterless constructor and returns it cast to CObjectBase, or null
 * when T does not derive from it.
 */
using ElraTec.Factory;


namespace ElraTec.Generator
{
   class CBuilder<T> : CBasicCreator where T: new()
    {
        public override CObjectBase Create()
        {
            return new T() as CObjectBase;
        }
    }
}
