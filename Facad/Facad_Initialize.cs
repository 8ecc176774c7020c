/*
 * Loads, holds and saves the laboratory's registration profile as a ten-slot string array that the
 * other partial files read through accessors such as GetLabCode and GetLabRate. Startup runs
 * either InitDb, which builds the database and then loads, or Initapp, which only loads. Both end
 * in initializeGetData, which splits the pipe-delimited record from the Initialize layer into
 * Datadl and the application settings. Setters elsewhere change one slot and then call
 * initializeSetData, which joins all slots and writes them back encrypted. Until a load succeeds,
 * every slot is null, so calls scoped to the lab have no lab code to send.
 */
using System;
using System.Windows.Forms;

namespace Facad
{
    public static partial class Facad
    {
        static readonly System.Lazy<Initialize.Initialize> _init = new System.Lazy<Initialize.Initialize>(() => new Initialize.Initialize());
        static Initialize.Initialize init => _init.Value;
        /// <summary>
        /// initializeGetData fills the slots in this order: 0 county, 1 lab, 2 university, 3
        /// province, 4 rate, 5 last update id, 6 registration flag, 7 registration info, 8 program
        /// version, 9 database version.
        /// </summary>
        static String[] Datadl = new String[10];
        static bool initializeDataBaseInit(string value)
        {


            // The log entry is written on an unawaited thread-pool task. It may reach the event
            // file before or after the database work below.
            System.Threading.Tasks.Task.Run(() =>
            {
                addEvent("database init started");

                ;
            });


            return init.DataBaseInit(value);
        }
        static bool initializeGetData()
        {



            string res = init.GetData();

            // A null result and the literal text "false" both count as failure. In either case no
            // slot or setting is changed.
            if (res != null)
            {
                if (res != "false")
                {
                    string[] data = res.Split('|');
                    global::Facad.Properties.Settings.Default.CountyCode = data[0];
                    Datadl[0] = data[0];
                    global::Facad.Properties.Settings.Default.Lab_Code = data[1];
                    Datadl[1] = data[1];
                    global::Facad.Properties.Settings.Default.UniversityCode = data[2];
                    Datadl[2] = data[2];
                    global::Facad.Properties.Settings.Default.ProvinceCode = data[3];
                    Datadl[3] = data[3];
                    global::Facad.Properties.Settings.Default.Rate = data[4];
                    Datadl[4] = data[4];
                    global::Facad.Properties.Settings.Default.UpdateLastID = data[5];
                    Datadl[5] = data[5];
                    // An empty update id is stored as "0", in both the setting and the slot.
                    if (global::Facad.Properties.Settings.Default.UpdateLastID == "")
                    {
                        global::Facad.Properties.Settings.Default.UpdateLastID = "0";
                        Datadl[5] = "0";
                    }
                    // bool.Parse throws on any text other than true or false. The exception
                    // reaches InitDb or Initapp, which show it and return false, but slots 0 to 5
                    // have already been overwritten by then.
                    global::Facad.Properties.Settings.Default.Reg = bool.Parse(data[6]);
                    Datadl[6] = data[6];
                    // A twenty-field record has fields 7 to 17 rejoined with '|' into slot 7, and
                    // its versions come from fields 18 and 19. Any other length reads the versions
                    // from fields 8 and 9. A record with fewer than ten fields throws
                    // IndexOutOfRangeException.
                    if (data.Length == 20)
                    {
                        global::Facad.Properties.Settings.Default.regInfo = data[7] + "|" + data[8] + "|" + data[9] + "|" + data[10] + "|" + data[11] + "|" + data[12] + "|" + data[13] + "|" + data[14] + "|" + data[15] + "|" + data[16] + "|" + data[17];
                        Datadl[7] = data[7] + "|" + data[8] + "|" + data[9] + "|" + data[10] + "|" + data[11] + "|" + data[12] + "|" + data[13] + "|" + data[14] + "|" + data[15] + "|" + data[16] + "|" + data[17];
                        global::Facad.Properties.Settings.Default.UPVer = data[18];
                        Datadl[8] = data[18];
                        global::Facad.Properties.Settings.Default.DBVer = data[19];
                        Datadl[9] = data[19];
                    }
                    else
                    {
                        global::Facad.Properties.Settings.Default.regInfo = data[7];
                        Datadl[7] = data[7];
                        global::Facad.Properties.Settings.Default.UPVer = data[8];
                        Datadl[8] = data[8];
                        global::Facad.Properties.Settings.Default.DBVer = data[9];
                        Datadl[9] = data[9];
                    }

                    // The settings are saved on a background task, so true is returned before the
                    // save has finished.
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        global::Facad.Properties.Settings.Default.Save();
                    });

                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;

            }
        }
        static bool initializeSetData()
        {

            System.Threading.Tasks.Task.Run(() =>
            {
                addEvent("u5");

                ;
            });

            // Joining the ten slots reproduces the record shape. When slot 7 holds eleven
            // pipe-joined parts, the result has 7 + 11 + 2 = 20 fields, which matches the
            // twenty-field branch of initializeGetData.
            string temp = Datadl[0] + "|" + Datadl[1] + "|" + Datadl[2] +
            "|" + Datadl[3] + "|" + Datadl[4] + "|" + Datadl[5] +
            "|" + Datadl[6] + "|" + Datadl[7] + "|" + Datadl[8] + "|" + Datadl[9];

            System.Threading.Tasks.Task.Run(() =>
            {
                addEvent("u6");

                ;
            });
            // Coder encrypts the joined text with the class key before it is stored. The
            // Initialize layer's result is returned unchanged.
            return init.SetData(Coder(temp));

        }
        /// <summary>
        /// ایجاد ساختار پایگاه داده در اصتقاده از ان در اولین ورود پس از نصب سیستم
        /// </summary>
        /// <param name="value">
        /// رمز مصاحب - رمز کاربر - نام سرور پایگاه داده - رمز سرور پایگاه داده - نام پایگاه داده
        /// </param>
        /// <returns>نتیجه</returns>
        /// <remarks>
        /// برای ورود به سیستم از متد ورود استفاده کنید
        /// </remarks>
        public static bool InitDb(string value)
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                addEvent("init Started");

                ;
            });

            try
            {

                // Loading is skipped when database creation fails, so a false result here leaves
                // the slots with their earlier values.
                if (!initializeDataBaseInit(value))
                {
                    return false;
                }



                System.Threading.Tasks.Task.Run(() =>
                {
                    addEvent("database init end");

                    ;
                });

                if (!initializeGetData())
                {
                    return false;
                }
                return true;

            }
            catch (Exception ex)
            {
                // Any exception from creation or loading is shown to the user in a message box and
                // reported to the caller as false.
                MessageBox.Show(ex.Message);
                return false;
            }

        }
        public static bool Initapp()
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                addEvent("init Started");

                ;
            });
            try
            {
                // Nothing is created here; only the stored profile is read into the slots and the
                // settings.
                if (!initializeGetData())
                {
                    return false;
                }
                return true;

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }

        }
        /// <summary>
        /// دریافت سربرگ ها
        /// </summary>
        /// <returns></returns>
        public static System.Data.DataSet SetHeader()
        {
            // Passed straight through to the Initialize layer, with no lab or user argument.
            return init.SetHeader();
        }
        
    }
}
