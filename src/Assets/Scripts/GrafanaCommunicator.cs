/*
 * Runs a panel-adding command through PowerShell inside the directory named by the GRAFANA
 * environment variable. Init prefixes a cd into that directory to the default arguments, which
 * also set the execution policy for the process and activate the env script. AddPanelSample then
 * appends the gfnpy.exe command, waits for it to finish and logs both of its output streams.
 */
using UnityEngine;
using System;
using System.Timers;
using System.Diagnostics;



public class GrafanaCommunicator : MonoBehaviour
{


    private string powershell_path = "powershell.exe";

    private String grafana_dir = "";

    private string default_args = "Set-ExecutionPolicy RemoteSigned -Scope Process; .\\env\\Scripts\\activate";

    void Start()
    {
        Init();
    }

    void Init() {

        //read GRAFANA from the environmental variables
        string grafana_path = Environment.GetEnvironmentVariable ("GRAFANA");
        UnityEngine.Debug.Log ("grafana path : " + grafana_path);

        grafana_dir = grafana_path;

        // Doubling single quotes keeps the path intact inside a PowerShell single-quoted literal;
        // when the variable is unset, the command is a cd to an empty path.
        default_args = "cd '" + (grafana_dir ?? "").Replace("'", "''") + "'; " + default_args;
    }

    // Update is called once per frame
    void Update()
    {

    }

    public void AddPanelSample() {


        Process p = Process.Start (
            new ProcessStartInfo { 
                CreateNoWindow = true,                
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                FileName = powershell_path, 
                Arguments = default_args + "; gfnpy.exe dsb add-panel dsb_test02 \"Panel2\" -f .\\templates\\panel\\empty_panel.json"
            }
        );
       
        // Standard error is read asynchronously while standard output is read to the end, so
        // neither pipe can fill and stall the process. The call blocks the caller until the
        // process exits.
        var err = p.StandardError.ReadToEndAsync();

        //get output
        string msg = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        msg = msg.Replace("\r\r\n", "\n");
        UnityEngine.Debug.Log ("grafana:" + msg);

        msg = err.Result;
        msg = msg.Replace("\r\r\n", "\n");
        UnityEngine.Debug.Log ("grafana:" + msg);

        p.Close ();
    }
}
