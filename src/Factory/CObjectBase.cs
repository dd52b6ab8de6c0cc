/*
 * Common base type for the objects the factory creates.
 */
namespace ElraTec.Factory
{
    class CObjectBase
    {
        public CObjectBase()
        {

        }
    }
}
