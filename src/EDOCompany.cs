/*
 * A COM-visible, late-bound data holder for a company, filled either from a library Company or
 * left empty for COM clients to set.
 */
using System.Runtime.InteropServices;


namespace EDODB
{
    [Guid("D855B0CA-6D15-4CEF-BCBD-DE94A600E574")]
    [ProgId("EDODB.EDOCompany")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class EDOCompany : IEDOCompany
    {
        /// <summary>
        /// Copies the five fields, mapping the library's Name onto Orgname.
        /// </summary>
        public EDOCompany(Korus.Eds.Api.Company company)
        {
            Id = company.Id;
            Kpp = company.Kpp;
            Inn = company.Inn;
            Orgname = company.Name;
            Code = company.Code;
        }

        /// <summary>
        /// COM activation through the ProgId needs a public parameterless constructor.
        /// </summary>
        public EDOCompany()
        {
        }

        #region Члены IEDOCompany

        public string Code { get; set; }

        public long Id { get; set; }

        public string Inn { get; set; }

        public string Kpp { get; set; }

        public string Orgname { get; set; }

        #endregion
    }
}
