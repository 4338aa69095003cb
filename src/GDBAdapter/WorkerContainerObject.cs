/*
 * Holds one object reference, m_client, which starts as null.
 */
#nullable enable
namespace GDBAdapter
{
    public class WorkerContainerObject
    {
        public WorkerContainerObject()
        {
            this.m_client = null;
        }

        internal object m_client;
    }
}
