/*
 * Program entry point that reports what it finds in the database opened by DBAccess through its
 * integer exit code. It returns 0 when no connection opens or an unexpected error occurs. When
 * Tbl_Params can be read, it returns a code taken from the DBVersion row; when that query fails,
 * it probes Tbl_Appointment.ColorLabel and returns 2 or 1.
 */
using System;
using System.Xml.XPath;
using System.Data;

namespace CheckOlderVersion
{
    public class Form1
    {
        [STAThread]
        static int Main()
        {
            DBAccess db = new DBAccess();
            if (db.Connection == null)
            {
                return 0;
            }
            try
            {
                IDataReader reader = null;
                try
                {
                    IDbCommand cmd = db.Connection.CreateCommand();
                    cmd.CommandText = "SELECT Name, Val from Tbl_Params";
                    reader = cmd.ExecuteReader();
                    // The first row whose trimmed Name is DBVersion decides the result: each
                    // listed Val maps to a code from 3 to 18, and any other value maps to 3. If no
                    // such row exists, the loop ends and 3 is returned.
                    while (reader.Read())
                    {
                        if (reader["Name"].ToString().Trim() == "DBVersion")
                        {
                            switch (reader["Val"].ToString().Trim())
                            {
                     
                                case "2410": return 3; 

                                case "2420" : return 4;

                                case "3.0.1.0": return 5;

                                case "3.0.1.1": return 6;

                                case "3.0.1.2": return 7;

                                case "3.1.1.0": return 8;

                                case "4.0.0.0": return 9;

                                case "4.5.0.0": return 10;

                                case "4.5.0.1": return 11;

                                case "4.5.1.0": return 12;

                                case "5.0.0.0": return 13;

                                case "6.0.0.0": return 14;

                                case "6.1.0.0": return 15;

                                case "6.5.0.0": return 16;

                                case "7.0.0.0": return 17;

                                case "8.0.0.0": return 18;

                                default : return 3;


                            }                                              		
                
                        }

                    }
                    return 3;
                }
                catch 
                {

                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                }
                // Reached only when the Tbl_Params query throws, after the finally above has
                // closed the reader. Success of this query returns 2; any exception returns 1.
                try
                {
                    IDbCommand cmd = db.Connection.CreateCommand();
                    cmd.CommandText = "SELECT ColorLabel from Tbl_Appointment";
                    cmd.ExecuteNonQuery();
                    return 2;
                }
                catch 
                {
                    return 1;
                }
                finally
                {
                    // This finally and the outer one both call db.Close, and the value already
                    // chosen by return is kept through both.
                    db.Close();
                }

            }
            catch
            {
                return 0;
            }
            finally
            {
                db.Close();
            }
        }
    }
}
