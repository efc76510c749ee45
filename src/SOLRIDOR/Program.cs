/*
 * Starts the Windows Forms message loop on an STA thread, showing a Studio window.
 */
using System;
using System.Windows.Forms;

namespace SOLRIDOR {
static class Program {
    [STAThread]
    static void Main() { Application.Run(new Studio()); }
}}
