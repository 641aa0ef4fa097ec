using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BrileDor.Tools.ViewModel
{
    /// <summary>
    /// Main window view model: replays a logged script entry by entry.
    /// </summary>
    public class MainVmBase : ViewModelBase, IMainVM
    {
        public void LoadScript(StreamReader stream)
        {
            string line;
            while ((line = stream.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    RunScript(line);
                }
            }
        }

        /// <summary>
        /// The loaded assembly that defines the named type, else this view model's own.
        /// </summary>
        protected Assembly GetAssembly(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetType(name) != null)
                ?? GetType().Assembly;
        }

        public virtual IViewModel GetChildVm(string name)
        {
            return null;
        }

        public virtual void AppCmdsOpenExecuted(object obj)
        {
        }

        public virtual void AppCmdsCloseExecuted(object obj)
        {
        }
    }
}
