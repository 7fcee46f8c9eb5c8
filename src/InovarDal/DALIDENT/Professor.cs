namespace InovarDal.DALIDENT
{
    /// <summary>A teacher of the identity database (D_Professor).</summary>
    public partial class Professor
    {
        /// <summary>
        /// A plain property bag with no base class and no mapping of its own.
        /// </summary>
        public int PK_Professor { get; set; }
        public string Nome { get; set; }
        public string NumeroContribuinte { get; set; }
    }
}
