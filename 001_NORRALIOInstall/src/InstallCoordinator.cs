/*
 * Accepts exactly "--commit <stage> <target>" and runs the install commit. Exits 0 on success, 2
 * on wrong arguments, or 1 after a warning dialog for any failure.
 */
using System;
using System.Windows.Forms;
internal static class InstallCoordinator { [STAThread] private static int Main(string[] args){ if(args.Length!=3||args[0]!="--commit")return 2; try{InstallTransaction.Commit(args[1],args[2]);return 0;}catch(Exception e){MessageBox.Show("Posodobitve ni bilo mogoče dokončati. Prejšnje datoteke so ohranjene v namestitveni ali sosednji mapi .previous-.\n\n"+e.Message+"\n\nPreveri prostor na disku in zapri NORRALIO ter Generation, nato ponovi namestitev.","Posodobitve NORRALIO",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);return 1;}}}
