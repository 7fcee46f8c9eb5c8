// The query entry points of the SubSonic classes of InovarProfissionalDAL.DAL.
using SubSonic;

namespace InovarProfissionalDAL.DAL
{
    public static partial class DB
    {
        /// <summary>
        /// With no arguments, columns is an empty array, not null.
        /// </summary>
        public static Select Select(params string[] columns)
        {
            return new Select(columns);
        }
    }
}
