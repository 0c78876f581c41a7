using System;
using System.Data;

namespace Lanrator.Data
{
    /// <summary>
    /// Label texts of the InSiteLabel table.
    /// </summary>
    public static class InSiteLabelManager
    {
        /// <summary>
        /// The label's text, or an empty string when there is no such label.
        /// </summary>
        public static string GetLabelText(int labelId)
        {
            DataTable dt = DataAccessComponentBase.DBSelectAdhoc("SELECT LabelText FROM InSiteLabel WHERE LabelId = @p0", labelId);
            return dt.Rows.Count == 0 ? string.Empty : dt.Rows[0][0].ToString();
        }
    }
}
