/*
 * Keeps one shared factory that maps registered names to creator objects for three kinds of
 * product (generators, connections and projects) and builds instances on request. Callers get the
 * factory through Instance, register creators under names, and later ask for an object by name. A
 * generator is chosen by the job's tool-chain name and receives that job before it is returned.
 * Every created object is appended to a shared instance list.
 */
using System.Collections.Generic;
using ElraTec.Generator;
using ElraTec.Generator.Base;

namespace ElraTec.Factory
{
    class CFactory
    {
        /// <summary>
        /// Set on the first Instance call, so the private constructor, which also creates the
        /// static maps, runs only once.
        /// </summary>
        private static CFactory m_Instance;

        private List<CObjectBase> m_InstanceList;
        private static Dictionary<string, CBasicCreator> m_GeneratorMap;
        private static Dictionary<string, CBasicCreator> m_ConnectionMap;
        private static Dictionary<string, CBasicCreator> m_ProjectMap;

        private CFactory()
        {
            m_InstanceList = new List<CObjectBase>();
            m_GeneratorMap = new Dictionary<string, CBasicCreator>();
            m_ConnectionMap = new Dictionary<string, CBasicCreator>();
            m_ProjectMap = new Dictionary<string, CBasicCreator>();
        }

        public static CFactory Instance()
        {
            if (m_Instance == null)
            {
                m_Instance = new CFactory();
            }

            return m_Instance;
        }
        /// <summary>
        /// A name can be registered only once per map, because Dictionary.Add throws
        /// ArgumentException for a duplicate key.
        /// </summary>
        public void RegisterGenerator(string strName, CBasicCreator Creator)
        {
            m_GeneratorMap.Add(strName, Creator);
        }

        public void RegisterConnection(string strName, CBasicCreator Creator)
        {
            m_ConnectionMap.Add(strName, Creator);
        }
        public void RegisterProject(string strName, CBasicCreator Creator)
        {
            m_ProjectMap.Add(strName, Creator);
        }

        /// <summary>
        /// Returns null in three cases: the job has no tool chain (the name of its XML element), no
        /// creator is registered under that name, or the creator's product is not a CGeneratorBase.
        /// Only a non-null generator receives the job and is recorded.
        /// </summary>
        public CGeneratorBase CreateGenerator(config.CJobItem job)
        {
            CGeneratorBase retVal = null;

            if (job.ToolChain() == null)
            {
                return null;
            }
            if (m_GeneratorMap.ContainsKey(job.ToolChain()))
            {
                retVal = m_GeneratorMap[job.ToolChain()].Create() as CGeneratorBase;
            }
            if (retVal != null)
            {
                retVal.SetJob(job);
                m_InstanceList.Add(retVal);
            }

            return retVal;
        }

        public CConnectionBase CreateConnection(string strClass)
        {
            CConnectionBase retVal = null;
            if (m_ConnectionMap.ContainsKey(strClass))
            {
                retVal = m_ConnectionMap[strClass].Create() as CConnectionBase;
            }
            m_InstanceList.Add(retVal);

            return retVal;
        }

        public CProjectBase CreateProject(string strClass)
        {
            CProjectBase retVal = null;

            if (m_ProjectMap.ContainsKey(strClass))
            {
                retVal = m_ProjectMap[strClass].Create() as CProjectBase;
            }

            m_InstanceList.Add(retVal);

            return retVal;
        }
    }
}
