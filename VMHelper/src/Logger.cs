/*
 * Gives the program one shared Logger through Instance, created on first access. The null check is
 * repeated inside the lock so that two threads racing on first access still construct only one
 * instance.
 */
using System.Collections.Generic;

namespace VMHelper
{
    public class Logger
    {
        #region instance

        private static Logger instance;
        private static object lockObj = new object();

        public static Logger Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (lockObj)
                    {
                        if (instance == null)
                        {
                            instance = new Logger();
                        }
                    }
                }
                return instance;
            }
        }

        #endregion


        public void WriteInfo(string method, string message)
        {

        }

        public void WriteError(string method, string message)
        {

        }

        public void WriteInfos(string method, List<string> messages)
        {

        }





    }
}
