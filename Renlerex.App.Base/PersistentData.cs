/*
 * Gives persisted objects empty virtual hooks around serialization and after deserialization.
 */
namespace Renlerex.App.Base
{
    public abstract class PersistentData
    {
        public virtual void PostSerialize()
        {

        }
        public virtual void PreSerialize()
        {

        }

        public virtual void OnDeserialize()
        {

        }
    }
}
