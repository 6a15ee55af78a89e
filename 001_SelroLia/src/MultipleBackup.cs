/*
 * Exports a comma-separated list of Exchange mailboxes to PST files through a remote PowerShell
 * session, and reports progress and outcome through static fields of varglobal and the STATUS
 * section of its ini file. BackupMulti fills per-account arrays, builds a single script, and
 * starts it asynchronously. It then polls on the calling thread until the script ends, reading the
 * varglobal fields that the script writes back. The ini Status key is "C" during setup and "P"
 * while the script runs. At the end the method reduces the result to varglobal.status "F",
 * Risultato "O" or "E", and an ErrorID.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Diagnostics;
using System.Security.Principal;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using System.Linq;


using System.Security.AccessControl;

namespace SelroLia
{
    /// <summary>
    /// Keeps no state of its own: every value it reads or writes lives in varglobal, the ini it
    /// wraps, or the runspace variables it sets up.
    /// </summary>
    public static class MultipleBackup
    {
        /// <summary>
        /// sPercorsoDest becomes $exportdest, and each mailbox is written to
        /// &lt;dest&gt;\&lt;account&gt;.pst. accounts is split on commas without trimming, so "a,
        /// b" yields the names "a" and " b". Exceptions are caught here, so callers see failure
        /// only through varglobal.
        /// </summary>
        public static void BackupMulti(string sPercorsoDest, string user, string pass, string nomeserver, string nomedominio, string accounts)
        {
            try
            {
                // The status "C" and a 14-digit yyyyMMddHHmmss LastWrite stamp are written before
                // any remote work. If setup throws before the "P" write further down, the ini
                // still shows "C".
                varglobal.status = "C";
                varglobal.ini.IniWriteValue("STATUS", "Status", varglobal.status);
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                // Split always returns at least one element: "" gives one empty name and "a,b"
                // gives two. IndexDim is therefore at least 1, and the script takes its
                // single-account branch only when it equals 1.
                varglobal.toexport = accounts.Split(',');

                // IndexDim is read by the script as $dim, so it must be set before the script
                // starts.
                varglobal.IndexDim = varglobal.toexport.Length;


                varglobal.statusflag = true;
                // These parallel arrays share the indexing of toexport. The script later
                // overwrites exportstatus, exportname and exportsize by index. In the
                // single-account branch it writes only index 0.
                varglobal.exportstatusarray = new string[varglobal.IndexDim];
                varglobal.exportstatus = new string[varglobal.IndexDim];
                varglobal.exportname = new string[varglobal.IndexDim];
                varglobal.exportsize = new string[varglobal.IndexDim];
                for (int i = 0; i < varglobal.IndexDim; i++)
                {
                    // Every slot starts as "ToBeStarted" with size "0", so a slot the script never
                    // reaches keeps these values.
                    varglobal.exportstatusarray[i] = "ToBeStarted";
                    varglobal.exportstatus[i] = "ToBeStarted";
                    varglobal.exportname[i] = varglobal.toexport[i];
                    varglobal.exportsize[i] = "0";
                }

                string connectionURL = @"http://" + nomeserver + "." + nomedominio + @"/powershell";
                

                // The password is copied one character at a time into a SecureString, because
                // PSCredential takes the password in that form.
                System.Security.SecureString pwd = new System.Security.SecureString();
                foreach (char c in pass) pwd.AppendChar(c);
                System.Management.Automation.PSCredential credenziali = new System.Management.Automation.PSCredential(user, pwd);

                using Runspace runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault());

                // The runspace must be open before SessionStateProxy.SetVariable is called below
                // and before the shell runs in it.
                runspace.Open();

                Utility.log("Creazione e apertura Runspace");

                using PowerShell shell = PowerShell.Create();

                // Binding the shell to this runspace makes the variables set through
                // SessionStateProxy visible to the script as $connectionurl, $exportaccounts and
                // $exportdest.
                shell.Runspace = runspace;

                Utility.log("Creazione Powershell");

                //Clear di eventuali segnalazioni di errori/warning precedenti
                shell.Streams.Error.Clear();
                // Both streams are cleared so that the error count checked after the run reflects
                // only this invocation.
                shell.Streams.Warning.Clear();

                // Set-Variable is queued ahead of the script in the same pipeline, so $credenziali
                // exists in the runspace by the time New-PSSession reads it.
                shell.AddCommand("Set-Variable");
                shell.AddParameter("Name", "credenziali");
                shell.AddParameter("Value", credenziali);

                // percentuale is passed into the runspace as $percentuale.
                int percentuale=0;
                // multibar starts at 0, so the wait loop writes Progress from 0 until the script
                // raises it.
                varglobal.multibar = 0;
                // These placeholders never equal "Opened" or "Available". Only the script, after a
                // successful New-PSSession, can replace them with values that pass the success
                // checks below.
                varglobal.statesess = "Chiusa - Da inizializzare";
                varglobal.sessavail = "Non Disponibile - Da inizializzare";
                runspace.SessionStateProxy.SetVariable("percentuale", percentuale);
                runspace.SessionStateProxy.SetVariable("connectionurl", connectionURL);
                // $exportaccounts is the unsplit string. The single-account branch uses it
                // directly as the request name, mailbox and file name, which is why that branch
                // runs only when there is no comma.
                runspace.SessionStateProxy.SetVariable("exportaccounts", accounts);
                runspace.SessionStateProxy.SetVariable("exportdest", sPercorsoDest);

                // The script and this method talk only through public static fields of varglobal,
                // which the script reaches as [SelroLia.varglobal]. WrongSessParam is set to true
                // before New-PSSession and cleared only after it succeeds, so it is still true if
                // the session could not be opened. statesess and sessavail are filled from the
                // session and then read by the wait loop below. Any error stops the script, and
                // the catch writes the unique $Error records through ErrorLogIniWrite.
                string script_multex = "$Error.Clear()" + Environment.NewLine
                  + "[SelroLia.varglobal]::WrongSessParam = $true" + Environment.NewLine
                 + "try {Set-ExecutionPolicy RemoteSigned -Confirm:$false" + Environment.NewLine
                 + "[void]($Sm = New-PSSession -Name multiplebackup -ConfigurationName Microsoft.Exchange -ConnectionUri $connectionurl"
                 + " -Authentication Kerberos -Credential $credenziali -ErrorAction Stop)" + Environment.NewLine
                 + "[SelroLia.varglobal]::WrongSessParam = $false"  + Environment.NewLine
                 + "[SelroLia.varglobal]::statesess = $Sm.State" + Environment.NewLine
                 + "[SelroLia.varglobal]::sessavail = $Sm.Availability" + Environment.NewLine
                 + "[void](Import-PSSession $Sm -AllowClobber -ErrorAction Stop)" + Environment.NewLine
                 + "$Global:ErrorActionPreference = \"Stop\"" + Environment.NewLine 
                 + "$infoexchange = get-exchangeserver" + Environment.NewLine
                 + "[SelroLia.IniWriteExchangeInfo]::WriteInfo($infoexchange.name,$infoexchange.site,$infoexchange.serverRole,$infoexchange.edition,$infoexchange.AdminDisplayVersion)"
                 + Environment.NewLine + "$OldEX = $false ; if (((get-mailbox | get-mailboxstatistics).isunlimited -eq $null) -or ((get-mailbox | get-mailboxstatistics).isunlimited -eq \"\") ) {$OldEX = $true}" + Environment.NewLine
                 + "$dim = [SelroLia.varglobal]::IndexDim" + Environment.NewLine 
                 + "$largelimit = 50" + Environment.NewLine
                 + "$badlimit = 50" + Environment.NewLine
                 + "if ($dim -eq 1) {"
                 + Environment.NewLine + "Get-MailboxExportRequest -mailbox \"$exportaccounts\" | Remove-MailboxExportRequest -Confirm:$false"
                 + Environment.NewLine
                 + "if ($OldEX) {[void](New-MailboxExportRequest -name \"$exportaccounts\" -Mailbox \"$exportaccounts\" -FilePath \"$exportdest\\$exportaccounts.pst\" -BadItemLimit $badlimit)} else {[void](New-MailboxExportRequest -name \"$exportaccounts\" -Mailbox \"$exportaccounts\" -FilePath \"$exportdest\\$exportaccounts.pst\" -BadItemLimit $badlimit -LargeItemLimit $largelimit)}"
                + Environment.NewLine
                + "$max = 100" + Environment.NewLine
                + "$arrayperc = 0" + Environment.NewLine
                + "$arraystatus = \"ToBeStarted\"" + Environment.NewLine
                + "$arrayname = \"$exportaccounts\"" + Environment.NewLine
                + "$multiexport = \"$exportaccounts\""
                + Environment.NewLine + "$FlagErr = $false"
                + Environment.NewLine + "if ($OldEX) {do {if ([SelroLia.varglobal]::abortcalled -eq $true) {get-mailboxexportrequest | Remove-mailboxexportrequest -Confirm:$false; throw \"ABORT CALLED FROM USER\" };[void] ($ExportStats = (Get-MailboxExportRequest -name \"$exportaccounts\" | Get-MailboxExportRequestStatistics)); [SelroLia.IniWriteExportState]::WriteMethod($ExportStats.Status,$ExportStats.name); if ($arrayperc -ne $max) {$arrayperc = $ExportStats.PercentComplete ; $arraystatus = $ExportStats.Status; if ($arraystatus -eq \"Failed\" -Or $arraystatus -eq \"Suspended\" -Or $arraystatus -eq \"AutoSuspended\") {$flagErr = $true; $arrayperc=100}; [SelroLia.varglobal]::multibar = $arrayperc}} while ([SelroLia.varglobal]::multibar -ne $max);" 
                + Environment.NewLine + "do {if ([SelroLia.varglobal]::abortcalled -eq $true) {get-mailboxexportrequest | Remove-mailboxexportrequest -Confirm:$false; throw \"ABORT CALLED FROM USER\" };[void] ($ExportStats = (Get-MailboxExportRequest -name \"$exportaccounts\" | Get-MailboxExportRequestStatistics)); [SelroLia.varglobal]::exportstatus[0] = $ExportStats.Status; [SelroLia.varglobal]::exportname[0] = $ExportStats.name; [SelroLia.IniWriteExportState]::WriteMethod($ExportStats.Status,$ExportStats.name)} while ([SelroLia.varglobal]::exportstatus -eq \"InProgress\" -or [SelroLia.varglobal]::exportstatus -eq \"Queued\" -or [SelroLia.varglobal]::exportstatus -eq \"CompletionInProgress\");"
                + Environment.NewLine+ "if ($ExportStats.Status -eq \"Failed\" -or $ExportStats.Status -eq \"Suspended\" -or $ExportStats.Status -eq \"AutoSuspended\") {$flagErr = $True}}"
                 + Environment.NewLine + "else {do {if ([SelroLia.varglobal]::abortcalled -eq $true) { get-mailboxexportrequest | Remove-mailboxexportrequest -Confirm:$false; throw \"ABORT CALLED FROM USER\" };[void] ($ExportStats = (Get-MailboxExportRequest -name \"$exportaccounts\" | Get-MailboxExportRequestStatistics)); [SelroLia.IniWriteExportState]::WriteMethod($ExportStats.Status.value,$ExportStats.name); if ($arrayperc -ne $max) {$arrayperc = $ExportStats.PercentComplete ; $arraystatus = $ExportStats.Status.value; if ($arraystatus -eq \"Failed\" -Or $arraystatus -eq \"Suspended\" -Or $arraystatus -eq \"AutoSuspended\") {$flagErr = $true; $arrayperc=100}; [SelroLia.varglobal]::multibar = $arrayperc}} while ([SelroLia.varglobal]::multibar -ne $max);"
                 + Environment.NewLine + "do {if ([SelroLia.varglobal]::abortcalled -eq $true) {get-mailboxexportrequest | Remove-mailboxexportrequest -Confirm:$false; throw \"ABORT CALLED FROM USER\" };[void] ($ExportStats = (Get-MailboxExportRequest -name \"$exportaccounts\" | Get-MailboxExportRequestStatistics)); [SelroLia.varglobal]::exportstatus[0] = $ExportStats.Status.value; [SelroLia.varglobal]::exportname[0] = $ExportStats.name; [SelroLia.IniWriteExportState]::WriteMethod($ExportStats.Status.value,$ExportStats.name)} while ([SelroLia.varglobal]::exportstatus -eq \"InProgress\" -or [SelroLia.varglobal]::exportstatus -eq \"Queued\" -or [SelroLia.varglobal]::exportstatus -eq \"CompletionInProgress\");"
                + Environment.NewLine + "if ($ExportStats.Status.value -eq \"Failed\" -or $ExportStats.Status.value -eq \"Suspended\" -or $ExportStats.Status.value -eq \"AutoSuspended\") {$flagErr = $True}}"
                + Environment.NewLine + "[SelroLia.varglobal]::statusflag = $FALSE"
                + Environment.NewLine + "if (test-path (\"$exportdest\\$($multiexport).pst\")) {[SelroLia.varglobal]::exportsize[0] = (get-item \"$exportdest\\$($multiexport).pst\").length} else {[SelroLia.varglobal]::exportsize[0] = \"NOT_FOUND\"}"
                + Environment.NewLine + "if ($flagErr) {[SelroLia.varglobal]::flagfail = $TRUE; [SelroLia.varglobal]::flagged = @($ExportStats.name); [SelroLia.varglobal]::failerror = @(\"$($ExportStats.Message)\")}"
                + Environment.NewLine + "Remove-PSSession $Sm}" +
                 Environment.NewLine + "else {"
                 + Environment.NewLine + "$max = 100"
                 + Environment.NewLine + "$arrayperc = new-object int[] $dim"
                 + Environment.NewLine + "$arraystatus = new-object string[] $dim"
                 + Environment.NewLine + "$arrayname = new-object string[] $dim"
                 + Environment.NewLine + "$multiexport = @()"
                 + Environment.NewLine + "$FlagErr = $false"
                + Environment.NewLine + "Get-MailboxExportRequest | Remove-MailboxExportRequest -Confirm:$false"

                 + Environment.NewLine + "for ($i=0; $i -lt $dim; $i++) {$multiexport += @([SelroLia.varglobal]::toexport[$i])}"
                + Environment.NewLine + "if ($OldEX) {for ($j=0; $j -lt $dim; $j++) {[void](New-MailboxExportRequest -Name \"$($multiexport[$j])\" -Mailbox \"$($multiexport[$j])\" -FilePath \"$exportdest\\$($multiexport[$j]).pst\" -BadItemLimit $badlimit)}} else {for ($j=0; $j -lt $dim; $j++) {[void](New-MailboxExportRequest -Name \"$($multiexport[$j])\" -Mailbox \"$($multiexport[$j])\" -FilePath \"$exportdest\\$($multiexport[$j]).pst\" -BadItemLimit $badlimit -LargeItemLimit $largelimit)}}"
                 + Environment.NewLine + "if ($OldEX) {do {if ([SelroLia.varglobal]::abortcalled -eq $true) {get-mailboxexportrequest | Remove-mailboxexportrequest -Confirm:$false; throw \"ABORT CALLED FROM USER\" };[void] ($ExportStats = (Get-MailboxExportRequest | Get-MailboxExportRequestStatistics)); for ($k=0; $k -lt $dim; $k++) {[SelroLia.IniWriteExportState]::WriteMethod($ExportStats.Status[$k],$ExportStats.name[$k]); if ($arrayperc[$k] -ne $max) {$arrayperc[$k] = $ExportStats.PercentComplete[$k] ; $arraystatus[$k] = $ExportStats.Status[$k]; if ($arraystatus[$k] -eq \"Failed\" -Or $arraystatus[$k] -eq \"Suspended\" -Or $arraystatus[$k] -eq \"AutoSuspended\") {$flagErr = $true; $arrayperc[$k]=100}}}; [SelroLia.varglobal]::multibar = ($arrayperc | Measure-Object -average).average} while ([SelroLia.varglobal]::multibar -ne $max);"
                 + Environment.NewLine + "do {if ([SelroLia.varglobal]::abortcalled -eq $true) {get-mailboxexportrequest | Remove-mailboxexportrequest -Confirm:$false; throw \"ABORT CALLED FROM USER\" };[void] ($ExportStats = (Get-MailboxExportRequest | Get-MailboxExportRequestStatistics)); for ($j = 0; $j -lt $dim; $j++) {[SelroLia.varglobal]::exportstatus[$j] = $ExportStats.Status[$j]; [SelroLia.varglobal]::exportname[$j] = $ExportStats.name[$j]; [SelroLia.IniWriteExportState]::WriteMethod($ExportStats.Status[$j],$ExportStats.name[$j]) }} while ([SelroLia.varglobal]::exportstatus -contains \"InProgress\" -or [SelroLia.varglobal]::exportstatus -contains \"Queued\" -or [SelroLia.varglobal]::exportstatus -contains \"CompletionInProgress\");"
                + Environment.NewLine + "if ($ExportStats.Status.value -contains \"Failed\" -or $ExportStats.Status.value -contains \"Suspended\" -or $ExportStats.Status.value -contains \"AutoSuspended\") {$flagErr = $True}}"
                 + Environment.NewLine + "else {do {if ([SelroLia.varglobal]::abortcalled -eq $true) {get-mailboxexportrequest | Remove-mailboxexportrequest -Confirm:$false; throw \"ABORT CALLED FROM USER\" };[void] ($ExportStats = (Get-MailboxExportRequest | Get-MailboxExportRequestStatistics)); for ($k=0; $k -lt $dim; $k++) {[SelroLia.IniWriteExportState]::WriteMethod($ExportStats.Status.value[$k],$ExportStats.name[$k]); if ($arrayperc[$k] -ne $max) {$arrayperc[$k] = $ExportStats.PercentComplete[$k] ; $arraystatus[$k] = $ExportStats.Status[$k].value; if ($arraystatus[$k] -eq \"Failed\" -Or $arraystatus[$k] -eq \"Suspended\" -Or $arraystatus[$k] -eq \"AutoSuspended\") {$flagErr = $true; $arrayperc[$k]=100}}}; [SelroLia.varglobal]::multibar = ($arrayperc | Measure-Object -average).average} while ([SelroLia.varglobal]::multibar -ne $max);"
                + "do {if ([SelroLia.varglobal]::abortcalled -eq $true) {get-mailboxexportrequest | Remove-mailboxexportrequest -Confirm:$false; throw \"ABORT CALLED FROM USER\" };[void] ($ExportStats = (Get-MailboxExportRequest | Get-MailboxExportRequestStatistics)); for ($j = 0; $j -lt $dim; $j++) {[SelroLia.varglobal]::exportstatus[$j] = $ExportStats.Status.value[$j]; [SelroLia.varglobal]::exportname[$j] = $ExportStats.name[$j]; [SelroLia.IniWriteExportState]::WriteMethod($ExportStats.Status.value[$j],$ExportStats.name[$j]) }} while ([SelroLia.varglobal]::exportstatus -contains \"InProgress\" -or [SelroLia.varglobal]::exportstatus -contains \"Queued\" -or [SelroLia.varglobal]::exportstatus -contains \"CompletionInProgress\");"
                + "if ($ExportStats.Status.value -contains \"Failed\" -or $ExportStats.Status.value -contains \"Suspended\" -or $ExportStats.Status.value -contains \"AutoSuspended\") {$flagErr = $True}}"
                + Environment.NewLine
                + "[SelroLia.varglobal]::statusflag = $FALSE"
                + Environment.NewLine + "for($j=0 ;$j -lt $dim; $j++) {if (test-path (\"$exportdest\\$($multiexport[$j]).pst\")) {[SelroLia.varglobal]::exportsize[$j] = (get-item \"$exportdest\\$($multiexport[$j]).pst\").length} else {[SelroLia.varglobal]::exportsize[$j] = \"NOT_FOUND\"}}"
                 + Environment.NewLine + "if ($flagErr) {[SelroLia.varglobal]::flagfail = $TRUE; $FailedExportStats = @(Get-MailboxExportRequest -Status Failed | Get-MailboxExportRequestStatistics); [SelroLia.varglobal]::flagged = @(); [SelroLia.varglobal]::failerror = @(); for ($i=0;$i -lt $FailedExportStats.count ;$i++){[SelroLia.varglobal]::flagged += @($FailedExportStats.name[$i]);[SelroLia.varglobal]::failerror +=@($FailedExportStats.Message[$i].ToString())}}" + Environment.NewLine + "Remove-PSSession $Sm -ErrorAction stop}}"

                + Environment.NewLine + "catch {\"ERRORE\"; [SelroLia.varglobal]::statusflag = $FALSE; $Err = ($Error | select -unique); $ErrN = $Err.Count;" 
                + Environment.NewLine + "$cat=new-object string[] $ErrN; $act=new-object string[] $ErrN; $Reas=new-object string[] $ErrN;$TargetN=new-object string[] $ErrN; $TargetT=new-object string[] $ErrN;$invkInfo=new-object string[] $ErrN; $ExceptMess=new-object string[] $ErrN;"
                + Environment.NewLine + "for ($i=0; $i -lt $ErrN ; $i++) {$cat[$i] = $Err.categoryinfo[$i].category.ToString();$act[$i]=$Err.categoryinfo[$i].Activity.ToString();$Reas[$i]=$Err.categoryinfo[$i].Reason.ToString();$TargetN[$i]=$Err.categoryinfo[$i].TargetName;$TargetT[$i]=$Err.categoryinfo[$i].TargetType;$invkInfo[$i]=$Err.invocationinfo[$i].positionmessage;$ExceptMess[$i]=$Err.exception[$i].message} ;"
                + Environment.NewLine + "[SelroLia.ErrorLogIniWrite]::WriteError($ErrN, $cat, $act, $Reas, $TargetN, $TargetT, $invkInfo, $ExceptMess)}";


                // The script text is complete at this point. Any change to it takes effect only
                // through the AddScript call below.
                Utility.log("Caricamento Script");

                // AddScript appends the script after the queued Set-Variable command, so both run
                // in one invocation.
                shell.AddScript(script_multex);


                Utility.log("Script Caricato");



                // The handler is attached before BeginInvoke so that it sees error records from
                // the very start of the run.
                shell.Streams.Error.DataAdded += PSErrorAdd.Error_DataAdded;

                Utility.log("Avvio Istruzione Powershell Invoke");

                // BeginInvoke returns at once. The script runs on another thread while this thread
                // loops, and the two exchange state only through varglobal fields.
                IAsyncResult result = shell.BeginInvoke();

                Utility.log("Powershell Invoke Avviato");

                // "P" is written only after the invocation has started, so an ini reader sees "P"
                // only once the script is running.
                varglobal.status = "P";
                varglobal.ini.IniWriteValue("STATUS", "Status", varglobal.status);
                
                // The script sets statusflag back to false once the exports finish or its catch
                // runs. Sflag and check drive the session-state logging in the loop.
                varglobal.statusflag = true;
                varglobal.Sflag = true;
                varglobal.Pflag = true;
                varglobal.check = true;

                // These are one-shot switches. printstat logs the ready session once, and
                // setresult and setopt make the final "100" Progress write happen once.
                bool printstat = true;
                bool setresult = true;
                bool setopt = true;
                bool abortcall = false;
                // abortcalled is cleared before polling starts. Every wait loop in the script
                // tests it on each pass.
                varglobal.abortcalled = false;
                // These start as the placeholders set above, so a first report from the script
                // counts as a change.
                String tempstatesess = varglobal.statesess;
                String tempsessavail = varglobal.sessavail;
               
           
                // The loop has no delay. Each pass re-reads the ini Action and rewrites Progress
                // for as long as the script runs.
                while (!result.IsCompleted)
                {
                    
                    varglobal.FLAG = true;

                    // On "AB", abortcalled tells the script to remove every export request and
                    // throw on its next poll. EndInvoke then blocks this thread until the script
                    // ends. abortcall stops this from being entered twice.
                    if(varglobal.ini.IniReadValue("STATUS","Action","") == "AB" && abortcall == false)
                    {
                        varglobal.abortcalled = true;
                        shell.EndInvoke(result);
                        abortcall = true;
                    }
                   


                    // The non-short-circuit & still evaluates both sides. Once the session reports
                    // Opened and Available, it is logged a single time, and clearing Sflag turns
                    // off the change tracking below.
                    if ((varglobal.statesess == "Opened" && varglobal.sessavail == "Available") & printstat)
                    {
                        Utility.log("STATO SESSIONE: " + varglobal.statesess);
                        Utility.log("DISPONIBILITA' SESSIONE: " + varglobal.sessavail);
                        varglobal.Sflag = false;
                        printstat = false;
                        varglobal.check = false;
                    }

                    // Until the session is ready, state is logged on each pass after one where a
                    // change was seen. Because check starts true, the first pass logs the
                    // placeholders.
                    if (varglobal.Sflag == true)
                    {
                        if (varglobal.check == true)
                        {
                            Utility.log("STATO SESSIONE: " + varglobal.statesess);
                            Utility.log("DISPONIBILITA' SESSIONE: " + varglobal.sessavail);
                        }

                        // The copies hold the values of the previous pass, so a change is logged on the
                        // next pass.
                        if (varglobal.statesess == tempstatesess && varglobal.sessavail == tempsessavail)
                        {
                            varglobal.check = false;
                        }
                        else
                        {
                            varglobal.check = true;
                        }
                        tempstatesess = varglobal.statesess;
                        tempsessavail = varglobal.sessavail;

                    }

                    // multibar is the script's progress. In the multi-account branch it is the
                    // average of per-account percentages: two accounts at 100 and 50 give 75. A
                    // Failed, Suspended or AutoSuspended request is forced to 100, so progress can
                    // reach 100 even when exports fail.
                    if (varglobal.multibar != 100 & setresult)  //aggiorno
                    {
                        varglobal.ini.IniWriteValue("STATUS", "Progress", varglobal.multibar.ToString());
                    }
                    else
                    {
                        // Once multibar reaches 100, "100" is written once. Clearing setresult
                        // keeps later passes in this branch even if multibar changes again, and
                        // clearing setopt stops any further writes.
                        if (setopt == true)
                        {
                            varglobal.ini.IniWriteValue("STATUS", "Progress", "100");
                            setresult = false;
                            setopt = false;
                        }
                    }

                }


                // Full success needs four things: IfErr false, the session values the script
                // reported after New-PSSession succeeded, no records in the error stream, and
                // flagfail false. The script sets flagfail when any request ends Failed, Suspended
                // or AutoSuspended.
                if (varglobal.IfErr == false && varglobal.statesess == "Opened" && varglobal.sessavail == "Available" && shell.Streams.Error.Count() == 0 && varglobal.flagfail == false) 
                {
                    Utility.log("Sessione Aperta con successo, Nessun Errore PS, Tutti gli Export conclusi con successo ");
                    Utility.log("Execution has stopped. The pipeline state: " + shell.InvocationStateInfo.State);
                    // "F" and "O" are placed in varglobal only. This method does not write them to
                    // the ini.
                    varglobal.status = "F";
                    varglobal.Risultato = "O";
                }
                else if (varglobal.IfErr == false && varglobal.statesess == "Opened" && varglobal.sessavail == "Available" && shell.Streams.Error.Count() == 0 && varglobal.flagfail == true)
                {
                    Utility.log("Sessione Aperta con successo, Nessun Errore PS, UnoOpiuExportFalliti-CheckFileINI ");
                    Utility.log("Execution has stopped. The pipeline state: " + shell.InvocationStateInfo.State);
                    varglobal.status = "F";
                    varglobal.ErrorID = "EXP_ERR";
                    varglobal.Error = "One Or More Export failed. Check Error[i] parameter to see errors for each failed operation";
                    varglobal.Risultato = "E";
                }

                else if (varglobal.IfErr == true && varglobal.WrongSessParam == true)
                {
                    Utility.log("Sessione NON aperta, ci sono stati errori durante l'apertura. Controllare se i valori di dominio,user,password, sono corretti");
                    Utility.log("Execution has stopped. The pipeline state: " + shell.InvocationStateInfo.State);
                    varglobal.status = "F";
                    varglobal.ErrorID = "WRONG_SESS_PARAM";
                    varglobal.Risultato = "E";
                }
                else
                {
                    Utility.log("CRITIC_ERROR dovuto a utente senza permessi da amministratore");
                    varglobal.status = "F";
                    varglobal.ErrorID = "CRITIC_FAILURE";
                    varglobal.Risultato = "E";
                }

                // The script has already finished, so this collects the result without waiting.
                // Its output, such as the "ERRORE" string emitted by the script's catch, is
                // discarded.
                shell.EndInvoke(result);
                // SflagText is set after every run that gets this far, whatever the outcome above.
                varglobal.SflagText = true;

                Utility.log("Chiusura Invoke Powershell");




                // When the stream holds records, ErrorID becomes "EXCEXPT. ERR" and replaces the
                // ID chosen above. Every record is logged, but only the last one remains in
                // varglobal.Error.
                if (shell.Streams.Error.Count() != 0)
                {
                    // Sflag and Pflag are cleared only when there are error records. After a clean
                    // run both stay true, as set before polling.
                    varglobal.Sflag = false;
                    varglobal.Pflag = false;

                    foreach (ErrorRecord err in shell.Streams.Error)
                    {
                        varglobal.ErrorID = "EXCEXPT. ERR";
                        varglobal.Error = err.ToString();
                        Utility.log(varglobal.ErrorID + ": " + varglobal.Error);
                    }

                }


            }
            catch (Exception e)
            {
                // This path covers failures in setup or in EndInvoke, using the ID "EXCEXPT_ERR",
                // which differs from the stream ID above. Line breaks are collapsed to spaces so
                // the exception stays on one log line.
                varglobal.ErrorID = "EXCEXPT_ERR";
                varglobal.Error = e.ToString();
                Utility.log(varglobal.ErrorID + ": " + Regex.Replace(varglobal.Error, @"\r\n?|\n", " "));
                // Like the branches above, this sets "F" and "E" in varglobal only. If the throw
                // happened before the "P" write, the ini still reads "C".
                varglobal.status = "F";
                varglobal.Risultato = "E";

            }

        }
    }



}
