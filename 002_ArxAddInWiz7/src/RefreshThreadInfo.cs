/*
 * Pairs any object with a code element kind, both stored in public fields by the constructor.
 */
using EnvDTE;

namespace ArxAddInWiz7
{
    class RefreshThreadInfo
    {
        public object objInfo;
        public vsCMElement objInfoKind;

        public RefreshThreadInfo(object obj, vsCMElement objKind)
        {
            objInfo = obj;
            objInfoKind = objKind;
        }
    }
}
