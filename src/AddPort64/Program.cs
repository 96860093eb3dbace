/*
 * Starts the Windows Forms message loop with a new Main on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace AddPort64
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new Main());
        }
    }
}
