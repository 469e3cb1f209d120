using System;
using System.Data;

namespace AccessUtils
{
    /// <summary>
    /// Builds the tables the wrapper fills with data read from the device
    /// </summary>
    public static class AccessUtils
    {
        #region Table Generation

        /// <summary>
        /// Generate an empty user table
        /// </summary>
        /// <returns>Table with the columns of a user</returns>
        public static DataTable GenerateUserTable()
        {
            DataTable table = new DataTable("Users");
            table.Columns.Add("StaffID", typeof(string));
            table.Columns.Add("name", typeof(string));
            table.Columns.Add("password", typeof(string));
            table.Columns.Add("accessPerm", typeof(string));
            table.Columns.Add("wiegand", typeof(string));
            return table;
        }

        /// <summary>
        /// Generate an empty attendance record table
        /// </summary>
        /// <returns>Table with the columns of a record, in the order the wrapper fills them</returns>
        public static DataTable GenerateGeneralLogTable()
        {
            DataTable table = new DataTable("GeneralLog");
            table.Columns.Add("StaffID", typeof(string));
            table.Columns.Add("verifyMode", typeof(int));
            table.Columns.Add("inOutStatus", typeof(int));
            table.Columns.Add("workCode", typeof(int));
            table.Columns.Add("dateTime", typeof(DateTime));
            return table;
        }

        #endregion
    }
}
