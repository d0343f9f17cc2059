/*
 * Declares a COM-visible company record: a numeric id plus INN, KPP and organisation name, all
 * settable.
 */
using System;
using System.Runtime.InteropServices;

namespace EDODB
{
    [Guid("343990DE-B962-48F6-B819-95285D2832D9")]
        [ComVisibleAttribute(true)]  interface IEDOCompany
    {
        long Id { get; set; }
        string Inn { get; set; }
        string Kpp { get; set; }
        string Orgname { get; set; }
    }
}
