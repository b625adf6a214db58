/*
 * Holds one command's text and parameters, with a float Index and an AddRandom value that the
 * constructor sets to 1.
 */
using System;
using System.Data.Common;

namespace EVMETOR.Food.Mobile.Service.DataAccess
{
    public class SortCmdItem
    {
        public SortCmdItem()
        {
            AddRandom = 1;
        }
        public float Index
        {
            get;
            set;
        }
        public string CmdText
        {
            get;
            set;
        }

        public DbParameter[] Params { get; set; }

        public float AddRandom { get; set; }
    }
}
