/*
 * Updates software on a networked device using SSH.NET, sending files over SFTP and shell commands
 * over SSH. firmwareUpdate replaces the library, header, calibration file, C source and makefile
 * with copies embedded in this assembly, while algorithmUpdate replaces only the C source, taken
 * from a local file. Both connect both clients, stop the service, remove and upload files, run
 * make, restart the service only if make exits with status 0, and then disconnect. Errors are
 * reported through the returned string rather than thrown.
 */
using System;
using System.Reflection;
using System.IO;
using Renci.SshNet;

namespace HighSpeedDataAnalyzer
{
    class Flash
    {
        private const string USERNAME = "pi";

        private string PASSWORD = "YOUR_DEVICE_PASSWORD";

        private SftpClient sftpClient;
        private SshClient sshClient;

        public Flash()
        {
            // Both clients share the host and credentials and are only constructed here; each
            // update method connects and disconnects them.
            sftpClient = new SftpClient("hsda.local", USERNAME, PASSWORD);
            sshClient = new SshClient("hsda.local", USERNAME, PASSWORD);
        }

        private void uploadResourceFile(string resourcePath, string destinationPath)
        {
            using (Stream target = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
            {
                // Overwrite is set, so an existing remote file is replaced; the resource stream is
                // disposed once the upload finishes.
                sftpClient.UploadFile(target, destinationPath, true);
            }
        }

        private SshCommand runCommand(string command)
        {
            return sshClient.RunCommand(command);
        }

        public string firmwareUpdate()
        {
            // Connect
            try
            {
                sftpClient.Connect();
                sshClient.Connect();
            }
            catch (Exception)
            {
                // If the SSH connect fails after SFTP has succeeded, this closes the SFTP session;
                // if SFTP fails first, SSH is never attempted.
                sftpClient.Disconnect();
                return "Connection failed";
            }

            string retVal;
            try
            {
                // Delete lib.so files
                runCommand("sudo systemctl stop hsda.service");
                // rm -rf on a file that is absent still succeeds, and the results of these
                // commands are not inspected.
                runCommand("rm -rf /home/pi/lib/libadam.so");
                runCommand("rm -rf /home/pi/lib/Hsda.h");

                // Delete code files
                runCommand("rm -rf /home/pi/hsda");

                // Copy lib.so file
                uploadResourceFile("HighSpeedDataAnalyzer.firmware.libadam.so", "/home/pi/lib/libadam.so");
                uploadResourceFile("HighSpeedDataAnalyzer.firmware.Hsda.h", "/home/pi/lib/Hsda.h");

                // Copy source code
                sshClient.RunCommand("mkdir /home/pi/hsda");
                uploadResourceFile("HighSpeedDataAnalyzer.firmware.calibration.csv", "/home/pi/hsda/calibration.csv");
                uploadResourceFile("HighSpeedDataAnalyzer.firmware.Analysis.c", "/home/pi/hsda/Analysis.c");
                uploadResourceFile("HighSpeedDataAnalyzer.firmware.Makefile", "/home/pi/hsda/Makefile");

                // Compile
                SshCommand shell = runCommand("cd /home/pi/hsda; make");
                // A non-zero make status returns the compiler's error output and leaves the
                // service stopped.
                if (shell.ExitStatus != 0)
                {
                    retVal = "GCC Compiler Output:\n\n " + shell.Error;
                }
                else
                {
                    runCommand("sudo systemctl start hsda.service");
                    retVal = "Success";
                }
            }
            catch (Exception)
            {
                // Any exception raised after the service was stopped ends up here, and the service
                // is not restarted.
                retVal = "Firmware Update Failed";
            }

            // Runs on every path after a successful connect, whether the update succeeded, failed
            // to build or threw.
            if (sftpClient.IsConnected)
            {
                sftpClient.Disconnect();
            }

            if (sshClient.IsConnected)
            {
                sshClient.Disconnect();
            }

            return retVal;
        }

        public string algorithmUpdate(string sourceFile)
        {
            // Connect
            try
            {
                sftpClient.Connect();
                sshClient.Connect();
            }
            catch (Exception)
            {
                sftpClient.Disconnect();
                return "Connection failed";
            }

            string retVal;
            try
            {
                runCommand("sudo systemctl stop hsda.service");
                runCommand("rm -rf /home/pi/hsda/Analysis.c");
                // The local file is uploaded under the fixed name Analysis.c whatever its own name
                // is; a missing or unreadable file throws and is reported as a write failure.
                using (FileStream fileStream = File.OpenRead(sourceFile))
                {
                    sftpClient.UploadFile(fileStream, "/home/pi/hsda/Analysis.c", true);
                }
                SshCommand shell = runCommand("cd /home/pi/hsda; make");
                if (shell.ExitStatus != 0)
                {
                    retVal = "GCC Compiler Output:\n\n " + shell.Error;
                }
                else
                {
                    runCommand("sudo systemctl start hsda.service");
                    retVal = "Success";
                }
            }
            catch (Exception)
            {
                retVal = "Failed to write file";
            }

            if (sftpClient.IsConnected)
            {
                sftpClient.Disconnect();
            }

            if (sshClient.IsConnected)
            {
                sshClient.Disconnect();
            }

            return retVal;
        }
    }
}
