/*
 * Formats every non-null error of a SqlException into one message, each prefixed with its index
 * and followed by line breaks; pFatal is set to false.
 */
using System;
using System.Data.SqlClient;
using QUANOVAN.Eula.Util;

namespace QUANOVAN.SqlTags
{
    public static class SqlUtils
    {
        public static void ParseException(SqlException pException, out String pMessage, out Boolean pFatal)
        {
            pFatal = false;
            pMessage = "";

            for (int i = 0; i < pException.Errors.Count; i++)
            {
                SqlError error = pException.Errors[i];
                if (error == null)
                    continue;

                pMessage += string.Format("Index #{0}. Error:\n{1}\n", i, error.ToString());
            }
        }
    }
}
