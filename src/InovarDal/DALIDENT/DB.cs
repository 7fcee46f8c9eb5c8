using SubSonic;

namespace InovarDal.DALIDENT
{
    /// <summary>The query entry points of the identity database's generated DAL (SubSonic).</summary>
    public static partial class DB
    {
        public static Select Select(params string[] columns) { return new Select(columns); }
        public static Update Update<T>() where T : ActiveRecord<T>, new() { return new Update(new T().GetSchema()); }
    }
}
