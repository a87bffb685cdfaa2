/*
 * Polls an attached device through the _MyECHost link and drives its multi-step tasks from a UI
 * timer. DispatcherTimerTick runs on every tick. It first serves the firmware-update progress and
 * the background search, then counts UpdateTick down to zero. At zero it reads the device status,
 * calls UpdateECDeviceTasks to fold the task result into iDeviceStatus, and picks the next poll
 * delay and the next iDeviceTask from the task part of that status. Button handlers such as
 * OnRead, OnInstall and OnInstallwMBus start work by setting an in-progress status, UpdateTick and
 * Timeout, and the timer then watches for the result. iDeviceStatus holds a mode part
 * (DeviceModeMask) with a task state (DeviceTaskMask) added on top, and iDeviceRetryCounter is
 * measured against Timeout to bound the wait.
 */
namespace ECWin
{
    using PELLELIO.ECHost;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Ports;
    using System.Reflection;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Xml.Serialization;

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Queries the result of the current iDeviceTask and rebuilds iDeviceStatus as that task's
        /// mode plus one task state, logging one event per query. Each branch starts its message as
        /// COMMUNICATIONERROR, so a query that does not return 0 logs that text and leaves
        /// iDeviceStatus unchanged. With bForceOMSCheck the OMS result is read and logged for any
        /// task, but only the 0xfffc and 0xffff codes then change iDeviceStatus. The general device
        /// status is read and logged last in every call that passes the protocol check.
        /// </summary>
        private void UpdateECDeviceTasks(bool bForceOMSCheck)
        {
            // Tasks are only polled on the full protocol; otherwise nothing is queried or logged.
            if (!this.bFullFeaturedProtocol)
            {
                return;
            }
            string itemMessage = "";
            string messageOCRValid = "";
            string text = "";
            int result = 0;
            int digits = 0;
            int ocrvalue = 0;
            int fraction = 0;
            int redcount = 0;
            int wcount = 0;
            string value = "";
            int status = 0;
            int localOmssetupbyte = 0;
            int devicestatus = 0;
            if ((this.iDeviceTask == DeviceInstallation) || (this.iDeviceTask == DeviceCalibration))
            {
                messageOCRValid = COMMUNICATIONERROR;
                // The result is decoded only when the call returns 0.
                if (this._MyECHost.GetResultInstallation(ref result) == 0)
                {
                    // Keeping only the mode bits drops any earlier task state, so the += in the
                    // cases below adds at most one state to a clean mode.
                    this.iDeviceStatus = this.iDeviceTask & DeviceModeMask;
                    switch (result)
                    {
                        case 0:
                            messageOCRValid = " - ";
                            break;

                        case 0xfffd:
                            messageOCRValid = " " + ECWin.Properties.Resources.ACTION_ONGOING + " ";
                            this.iDeviceStatus += DeviceTaskRunning;
                            break;

                        case 0xfffe:
                            messageOCRValid = " " + ECWin.Properties.Resources.ACTION_NOTDONE + " ";
                            this.iDeviceStatus += DeviceTaskNotDone;
                            break;

                        case 0xffff:
                            messageOCRValid = " " + ECWin.Properties.Resources.ACTION_ERROR + " ";
                            this.iDeviceStatus += DeviceTaskFailed;
                            break;

                        default:
                            // Any other result is printed as its high byte, a point, and its low
                            // byte, e.g. 0x0302 prints 3.2 and counts as done, while 0x0201 prints
                            // 2.1 and still counts as running because its high byte is below 3.
                            messageOCRValid = ECWin.Properties.Resources.ACTION_DIGITS + ": " + (result >> 8) + "." + (result & 0xff) + " ";
                            if ((result >> 8) < 3)
                            {
                                this.iDeviceStatus += DeviceTaskRunning;
                            }
                            else
                            {
                                this.iDeviceStatus += DeviceTaskDone;
                            }
                            break;
                    }
                }
                this.NewEventPackage(ECWin.Properties.Resources.ACTION_GETRESULTINSTALLATION, messageOCRValid, "");
                // Only an installation or calibration that ended done reads and logs the OCR
                // counters.
                if ((this.iDeviceStatus & DeviceTaskMask) == DeviceTaskDone)
                {
                    this._MyECHost.GetResultOCRInt(ref ocrvalue, ref fraction, ref digits, ref redcount, ref wcount);
                    value = ocrvalue + ".";
                    // With any digits count other than 3, the fraction is printed as-is with no
                    // padding, whatever the low byte of result is.
                    if (digits == 3)
                    {
                        // The low byte of the installation result picks how fraction is printed
                        // after the point. For example, fraction 456 gives "4" in case 1, and
                        // fraction 7 gives "007" in case 3 and in unlisted cases.
                        switch ((result & 0xff))
                        {
                            case 1:
                                value = value + string.Format("{0:0}", fraction / 100);
                                break;

                            case 2:
                                value = value + string.Format("{0:00}", fraction / 10);
                                break;

                            case 3:
                            default:
                                value = value + string.Format("{0:000}", fraction);
                                break;
                        }
                    }
                    else
                    {
                        value = value + string.Format("{0:0}", fraction);
                    }
                    // redcount packs two values: its low 9 bits (mask 0x1ff) are logged as the
                    // count, and bit 15 (0x8000) selects the upside-down position text. For
                    // example, redcount 0x8005 logs 5 with the upside-down text.
                    this.NewEventPackage(ECWin.Properties.Resources.ACTION_GETSTATUS, ECWin.Properties.Resources.ACTION_RED + "=" + (redcount & 0x1ff) + ", W=" + wcount + ", " + ECWin.Properties.Resources.ACTION_POSITION + "=" + (((redcount & 0x8000) == 0x8000) ? ECWin.Properties.Resources.DIALOG_INSTALLOCRPOSITIONUPSIDEDOWN : ECWin.Properties.Resources.ACTION_POSITIONDEFAULT), "");
                }
            }
            // The OMS result is read for the two OMS tasks, or for any task when bForceOMSCheck is
            // set.
            if (((this.iDeviceTask == DeviceOMSInstallation) || (this.iDeviceTask == DeviceOMSStatus)) || bForceOMSCheck)
            {
                itemMessage = COMMUNICATIONERROR;
                if (this._MyECHost.GetResultOMSInstallation(ref localOmssetupbyte) == 0)
                {
                    // On a forced check iDeviceStatus is not reset to an OMS mode, and the
                    // running, not-done and done states are not added to it.
                    if (!bForceOMSCheck)
                    {
                        if (this.iDeviceTask == DeviceOMSInstallation)
                        {
                            this.iDeviceStatus = DeviceOMSInstallation;
                        }
                        if (this.iDeviceTask == DeviceOMSStatus)
                        {
                            this.iDeviceStatus = DeviceOMSStatus;
                        }
                    }
                    // 0 is invalid, 0xfffc to 0xffff are the coded states (timeout, ongoing, not
                    // done, error), and every other value counts as OK.
                    switch (localOmssetupbyte)
                    {
                        case 0:
                            itemMessage = " " + ECWin.Properties.Resources.ACTION_INVALID + " ";
                            break;

                        case 0xfffc:
                            itemMessage = " " + ECWin.Properties.Resources.ACTION_TIMEOUT + " ";
                            if (!bForceOMSCheck)
                            {
                                this.iDeviceStatus += DeviceTaskTimeout;
                            }
                            else
                            {
                                // A forced check replaces the whole status on timeout or error,
                                // mode included, with DeviceInstallationFailedDueToCsp.
                                this.iDeviceStatus = (int)DeviceStatus.DeviceInstallationFailedDueToCsp;
                            }
                            break;

                        case 0xfffd:
                            itemMessage = " " + ECWin.Properties.Resources.ACTION_ONGOING + " ";
                            if (!bForceOMSCheck)
                            {
                                this.iDeviceStatus += DeviceTaskRunning;
                            }
                            break;

                        case 0xfffe:
                            itemMessage = " " + ECWin.Properties.Resources.ACTION_NOTDONE + " ";
                            if (!bForceOMSCheck)
                            {
                                this.iDeviceStatus += DeviceTaskNotDone;
                            }
                            break;

                        case 0xffff:
                            itemMessage = " " + ECWin.Properties.Resources.ACTION_ERROR + " ";
                            if (!bForceOMSCheck)
                            {
                                this.iDeviceStatus += DeviceTaskFailed;
                            }
                            else
                            {
                                this.iDeviceStatus = (int)DeviceStatus.DeviceInstallationFailedDueToCsp;
                            }
                            break;

                        default:
                            itemMessage = " " + ECWin.Properties.Resources.ACTION_OK + " ";
                            if (!bForceOMSCheck)
                            {
                                this.iDeviceStatus += DeviceTaskDone;
                            }
                            break;
                    }
                }
                // Only the event title depends on the OEM company setting; the result text is the
                // same either way.
                this.NewEventPackage((this.m_OEMCompany == (uint)OEMConfig.CompanySpezialCSP) ? ECWin.Properties.Resources.ACTION_GETRESULTCSPINSTALLATION : ECWin.Properties.Resources.ACTION_GETRESULTOMSINSTALLATION, itemMessage, "");
            }
            // Both OCR tasks fold into the DeviceOCRRead mode below, so iDeviceStatus cannot tell
            // a read after installation from a plain read; DispatcherTimerTick checks iDeviceTask
            // for that instead.
            if ((this.iDeviceTask == DeviceOCRRead) || (this.iDeviceTask == DeviceOCRReadafterInstallation))
            {
                itemMessage = COMMUNICATIONERROR;
                if (this._MyECHost.GetResultOCRValid(ref devicestatus) == 0)
                {
                    this.iDeviceStatus = DeviceOCRRead;
                    switch (devicestatus)
                    {
                        case 0:
                            itemMessage = " " + ECWin.Properties.Resources.ACTION_INVALID + " ";
                            break;

                        // Code 3 is logged with its own repeat text but is treated as done, like
                        // any other nonzero value not listed.
                        case 3:
                            itemMessage = " " + ECWin.Properties.Resources.ACTION_OKREPEAT + " ";
                            this.iDeviceStatus += DeviceTaskDone;
                            break;

                        case 0xfffd:
                            itemMessage = " " + ECWin.Properties.Resources.ACTION_ONGOING + " ";
                            this.iDeviceStatus += DeviceTaskRunning;
                            break;

                        case 0xfffe:
                            itemMessage = " " + ECWin.Properties.Resources.ACTION_NOTDONE + " ";
                            this.iDeviceStatus += DeviceTaskNotDone;
                            break;

                        case 0xffff:
                            itemMessage = " " + ECWin.Properties.Resources.ACTION_ERROR + " ";
                            this.iDeviceStatus += DeviceTaskFailed;
                            break;

                        default:
                            itemMessage = " " + ECWin.Properties.Resources.ACTION_OK + " ";
                            this.iDeviceStatus += DeviceTaskDone;
                            break;
                    }
                }
                this.NewEventPackage(ECWin.Properties.Resources.ACTION_GETRESULTOCR, itemMessage, "");
            }
            // The general status is queried after any task result; a status code not listed below
            // keeps the COMMUNICATIONERROR text even when the call returns 0.
            text = COMMUNICATIONERROR;
            if (this._MyECHost.GetStatus(ref status) == 0)
            {
                switch (status)
                {
                    case 0:
                        text = " " + ECWin.Properties.Resources.ACTION_INVALID + " ";
                        break;

                    case 1:
                        text = " " + ECWin.Properties.Resources.ACTION_POWERDOWN + " ";
                        break;

                    case 2:
                        text = ECWin.Properties.Resources.ACTION_ACTION + " " + ECWin.Properties.Resources.ACTION_ONGOING;
                        break;

                    case 3:
                        text = ECWin.Properties.Resources.ACTION_ACTION + " " + ECWin.Properties.Resources.ACTION_OK;
                        break;

                    case 4:
                        text = ECWin.Properties.Resources.ACTION_ACTION + " " + ECWin.Properties.Resources.ACTION_FAILED;
                        break;

                    case 0xffff:
                        text = " " + ECWin.Properties.Resources.ACTION_ERROR + " ";
                        break;
                }
            }
            this.NewEventPackage(ECWin.Properties.Resources.ACTION_GETSTATUS, text, "");
        }

        /// <summary>
        /// Sends the power-down action when a host link exists; with no link it does nothing.
        /// </summary>
        private void DevicePowerDown()
        {
            if (this._MyECHost != null)
            {
                this._MyECHost.ActionPowerDown();
            }
        }

        /// <summary>
        /// Runs on each timer tick as the state machine for device work. Each return leaves the
        /// later stages for a later tick, in this order: firmware update, search result,
        /// auto-connect, then device polling.
        /// </summary>
        private void DispatcherTimerTick(object sender, EventArgs e)
        {
            int status;
            // While a firmware-update worker has started, the tick only updates its progress, or
            // calls DoFWUpdatePart2 once the worker is no longer running, and never polls the
            // device.
            if (this.iWorkerThreadStarted > 0)
            {
                if (this.iWorkerThreadRunning > 0)
                {
                    if (this.iFWUpateTimeRemaining > 0)
                    {
                        this.iFWUpateTimeRemaining--;
                    }
                    // One second is taken off per tick. Progress is elapsed over total seconds as
                    // a percent capped at 100, e.g. total 300 and remaining 120 gives 180*100/300
                    // = 60. iFWUpateTimeinSec must not be 0 here, or the integer division throws.
                    this.UpdateFWProgress.Value = (double)Math.Min(100, (this.iFWUpateTimeinSec - this.iFWUpateTimeRemaining) * 100 / this.iFWUpateTimeinSec);
                    this.UpdateFWProgressText.Text = ECWin.Properties.Resources.PROGRESS_REMAINING + " ";
                    if ((this.iFWUpateTimeRemaining / 60) > 0)
                    {
                        this.UpdateFWProgressText.Text = this.UpdateFWProgressText.Text + (this.iFWUpateTimeRemaining / 60).ToString() + " " + ECWin.Properties.Resources.PROGRESS_MIN + " ";
                    }
                    // Remaining time is shown as minutes then seconds, with the minute part left
                    // out below 60; e.g. 125 shows 2 min 5 sec, and 45 shows only 45 sec.
                    this.UpdateFWProgressText.Text = this.UpdateFWProgressText.Text + (this.iFWUpateTimeRemaining - (this.iFWUpateTimeRemaining / 60) * 60) + " " + ECWin.Properties.Resources.PROGRESS_SEC;
                    // iFWCopyStatus 1 becomes 2 once the device status is set, so this status
                    // change happens once per update.
                    if (1 == this.iFWCopyStatus)
                    {
                        this.UpdateDeviceStatus(this.bFWUpdateAutoInstallinON ? DeviceUpdateingFWBootInst : DeviceUpdateingFWBoot);
                        this.iFWCopyStatus++;
                    }
                }
                else
                {
                    this.DoFWUpdatePart2();
                }
                return;
            }
            // After a successful search the tick waits for the search thread to finish. It
            // connects with the stored port settings only if iDeviceStatus is 0x6011, and the flag
            // is cleared either way so this runs once.
            if (this.bSearchThreadSuccess)
            {
                if (this.bSearchThreadRunning)
                {
                    return;
                }
                if (this.iDeviceStatus == 0x6011)
                {
                    // After connecting, logger data and the command-line auto-install option are
                    // checked, in that order.
                    this.OnConnectwithDetails(this.m_ComPort, this.m_BaudRate, this.m_Parity, this.m_Stopbit, this.m_SlaveAddress, this.iUsesSimulator);
                    this.CheckOCRLoggerData(LoggerQuestion.AUTOCONNECT);
                    this.CheckAutoInstallCommandline(ref this.bAutoInstallonConnect);
                }
                this.bSearchThreadSuccess = false;
                return;
            }
            // Auto-connect is a one-shot flag, cleared before the call so later ticks do not
            // repeat it.
            if (this.bAutoConnect)
            {
                this.bAutoConnect = false;
                this.OnAutoConnect(null, null);
            }
            // Polling needs a host link, a nonzero iDeviceStatus and the full protocol.
            if (((this._MyECHost == null) || (this.iDeviceStatus == 0)) || !this.bFullFeaturedProtocol)
            {
                return;
            }
            // UpdateTick counts down one per tick, and the device is queried only when it reaches
            // 0; UpdateLastReadInfo still runs on every tick in between.
            if (this.UpdateTick > 0)
            {
                this.UpdateTick--;
            }
            this.UpdateLastReadInfo();
            if (this.UpdateTick > 0)
            {
                return;
            }
            status = 0;
            // A status read that returns 0 resets the Modbus error count; any other return goes to
            // the error branch at the end.
            if (this._MyECHost.GetStatus(ref status) == 0)
            {
                this.ModbusErrorCounter = 0;
                // Status 0 is skipped; any positive status runs the task update and the rest of
                // this poll.
                if ((this.UpdateTick <= 0) && (status > 0))
                {
                    this.UpdateECDeviceTasks(false);
                    this.CheckDeviceStatus();
                    // Retries are counted per poll while a task runs. Once the count exceeds
                    // Timeout, both task and status become DeviceGivingUp and polling falls back
                    // to ReadingUpdateInSec; e.g. with Timeout 8 this happens when the counter
                    // reaches 9.
                    if (this.iDeviceRetryCounter > this.Timeout)
                    {
                        this.iDeviceStatus = (this.iDeviceTask = DeviceGivingUp);
                        this.iDeviceRetryCounter = 0;
                        this.UpdateTick = this.ReadingUpdateInSec;
                    }
                    this.UpdateDeviceStatus(DeviceNoChange);
                    // A failed installation or calibration is logged to XML and image files on
                    // this poll.
                    if ((this.iDeviceStatus == (int)DeviceStatus.DeviceInstallationFailed) || (this.iDeviceStatus == (int)DeviceStatus.DeviceCalibFailed))
                    {
                        this.Log2XMLandYUVBMP(true, false, false);
                    }
                    // 0x2013 is the task the switch below sets after a done, timed-out or failed
                    // task, so this branch starts the next reading between tasks.
                    if (this.iDeviceTask == 0x2013)
                    {
                        // In listen mode with a known picture counter, no OCR action is sent. An
                        // unchanged device counter re-polls after half of ReadingUpdateInSec, and
                        // a changed one logs a new reading.
                        if (this.m_bListenMode && (this.iDevicePictureCounter > 0))
                        {
                            if (this.iDevicePictureCounter == this.GetDevicePictureCounter())
                            {
                                this.UpdateTick = this.ReadingUpdateInSec / 2;
                                return;
                            }
                            this.UpdateDeviceStatus((int)DeviceStatus.DeviceInProgressReading);
                            // When the first read gives 0, the serial ID is read a second time.
                            if (0L == this._MyECHost.GetSerialID())
                            {
                                this._MyECHost.GetSerialID();
                            }
                            this._MyECHost.GetButtonCount();
                            this.iOCRReadingCounter++;
                            this.NewEventPackage(ECWin.Properties.Resources.ACTION_NEWREADING, ECWin.Properties.Resources.ACTION_WAITING, "");
                            // The new reading is then polled after 5 ticks with a Timeout of 8,
                            // the same values OnRead sets.
                            this.UpdateTick = 5;
                            this.Timeout = 8;
                        }
                        else
                        {
                            this.OnRead(null, null);
                        }
                    }
                    // The task-state part of iDeviceStatus picks the next poll delay, the next
                    // task and what happens to the retry counter.
                    switch ((this.iDeviceStatus & DeviceTaskMask))
                    {
                        case DeviceTaskDone:
                            // A finished installation or calibration returns to task 0x2013 and
                            // clears image logging. Installation also shows status 0x7010 and
                            // polls at the installation interval with Timeout 4, while calibration
                            // shows its result on the 7-segment display.
                            if (((this.iDeviceStatus & DeviceModeMask) == DeviceInstallation) || ((this.iDeviceStatus & DeviceModeMask) == DeviceCalibration))
                            {
                                this.UpdateTick = this.ReadingUpdateInSec;
                                this.iDeviceTask = 0x2013;
                                this.iDeviceRetryCounter = 0;
                                this.InstallwithLogging = 0;
                                if ((this.iDeviceStatus & DeviceModeMask) == DeviceInstallation)
                                {
                                    this.UpdateDeviceStatus(0x7010);
                                    this.UpdateTick = STATUSUPDATEINSTALLINSEC;
                                    this.Timeout = 4;
                                }
                                else
                                {
                                    this.Update7SegmentDisplay(true);
                                }
                            }
                            else
                            {
                                if ((this.iDeviceStatus & DeviceModeMask) == DeviceOCRRead)
                                {
                                    this.Update7SegmentDisplay(true);
                                    // A read that followed an installation moves on to the
                                    // wireless M-Bus installation when RF is enabled. The break
                                    // keeps the UpdateTick and Timeout that OnInstallwMBus set and
                                    // does not move iDeviceTask back to 0x2013.
                                    if ((this.iDeviceTask == DeviceOCRReadafterInstallation) && this.IswMBusEnabled())
                                    {
                                        this.OnInstallwMBus(null, null);
                                        break;
                                    }
                                }
                                if ((this.iDeviceStatus & DeviceModeMask) == DeviceOMSStatus)
                                {
                                    this.DisplayOMSStatus();
                                }
                                if ((this.iDeviceStatus & DeviceModeMask) == DeviceOMSInstallation)
                                {
                                    this.DisplayOMSStatus();
                                }
                                this.UpdateTick = this.ReadingUpdateInSec;
                                this.iDeviceTask = 0x2013;
                                this.iDeviceRetryCounter = 0;
                            }
                            break;

                        // Running and waiting states poll again after 5 ticks and count a retry
                        // toward Timeout; the default case does the same for any state not listed.
                        case DeviceTaskRunning:
                            this.UpdateTick = 5;
                            this.iDeviceRetryCounter++;
                            break;

                        // Timeout and failure drop the task and return to the normal reading
                        // interval; failure also clears image logging.
                        case DeviceTaskTimeout:
                            this.UpdateTick = this.ReadingUpdateInSec;
                            this.iDeviceTask = 0x2013;
                            this.iDeviceRetryCounter = 0;
                            break;

                        case DeviceTaskFailed:
                            this.UpdateTick = this.ReadingUpdateInSec;
                            this.iDeviceTask = 0x2013;
                            this.iDeviceRetryCounter = 0;
                            this.InstallwithLogging = 0;
                            break;

                        case DeviceTaskWaitingNext:
                            this.UpdateTick = 5;
                            this.iDeviceRetryCounter++;
                            break;

                        // A not-done task keeps iDeviceTask and the retry counter, and is polled
                        // again at the reading interval.
                        case DeviceTaskNotDone:
                            this.UpdateTick = this.ReadingUpdateInSec;
                            break;

                        // 0xffd is handled like failure except that iDeviceTask is kept.
                        case 0xffd:
                            this.UpdateTick = this.ReadingUpdateInSec;
                            this.iDeviceRetryCounter = 0;
                            this.InstallwithLogging = 0;
                            break;

                        default:
                            this.UpdateTick = 5;
                            this.iDeviceRetryCounter++;
                            break;
                    }
                    // InstallwithLogging holds a picture target in its LOGCOLOR_MASK bits plus
                    // flag bits. While it is nonzero the device is kept powered and pictures are
                    // fetched; otherwise the device is told to power down after each poll.
                    if (this.InstallwithLogging > 0)
                    {
                        uint pictureCount = 0;
                        uint newPictureCount = 0;
                        uint oldPictureCount = 0;
                        uint loop = 0;
                        int result = 0;
                        uint captureCount = 0;
                        // The capture counter is preferred. If it cannot be read, the plain
                        // picture counter is used, and if that fails too the device is powered
                        // down and pictureCount stays 0, so nothing is logged.
                        if (-1 == this._MyECHost.GetCapPictureCount(ref captureCount))
                        {
                            if (-1 == this._MyECHost.GetPictureCount(ref pictureCount))
                            {
                                this.DevicePowerDown();
                            }
                        }
                        else
                        {
                            this._MyECHost.GetPictureCount(ref oldPictureCount);
                            pictureCount = captureCount;
                        }
                        // Once the device holds at least the target number of pictures, the target
                        // is raised by one, the picture is logged, and the next poll comes after 1
                        // tick.
                        if (pictureCount >= (this.InstallwithLogging & LOGCOLOR_MASK))
                        {
                            this.InstallwithLogging++;
                            this.iDeviceRetryCounter = 0;
                            this.UpdateTick = 1;
                            this.Log2XMLandYUVBMP(true, false, true);
                            // Each retry loop here repeats its call until it does not return -1,
                            // with at most 21 tries.
                            if (captureCount > 0)
                            {
                                loop = 0;
                                do
                                {
                                    result = this._MyECHost.GetPictureCount(ref oldPictureCount);
                                    if (-1 != result)
                                    {
                                        break;
                                    }
                                }
                                while (loop++ < 20);
                                loop = 0;
                                do
                                {
                                    result = this._MyECHost.BMPCopyDone();
                                    if (-1 != result)
                                    {
                                        break;
                                    }
                                }
                                while (loop++ < 20);
                                // After the copy is acknowledged, the plain counter is re-read
                                // every 100 ms after a 1 s pause, up to 21 times, until it differs
                                // from the count read before the copy.
                                loop = 0;
                                Thread.Sleep(1000);
                                do
                                {
                                    result = this._MyECHost.GetPictureCount(ref newPictureCount);
                                    Thread.Sleep(100);
                                }
                                while ((loop++ < 20) && ((-1 == result) || (newPictureCount == oldPictureCount)));
                            }
                            // The capture counter is re-read as a baseline before ActionOCR(true)
                            // starts the next capture.
                            oldPictureCount = 0;
                            loop = 0;
                            do
                            {
                                result = this._MyECHost.GetCapPictureCount(ref oldPictureCount);
                                if (-1 != result)
                                {
                                    break;
                                }
                            }
                            while (loop++ < 20);
                            loop = 0;
                            do
                            {
                                result = this._MyECHost.ActionOCR(true);
                                if (-1 != result)
                                {
                                    break;
                                }
                            }
                            while (loop++ < 20);
                            // With a capture counter, the code waits 0x708 ms (1800 ms), then
                            // polls every 100 ms, up to 21 times, until the capture count differs
                            // from the baseline.
                            if (captureCount > 0)
                            {
                                loop = 0;
                                Thread.Sleep(0x708);
                                do
                                {
                                    result = this._MyECHost.GetCapPictureCount(ref newPictureCount);
                                    Thread.Sleep(100);
                                }
                                while ((loop++ < 20) && ((-1 == result) || (newPictureCount == oldPictureCount)));
                            }
                        }
                    }
                    else
                    {
                        this.DevicePowerDown();
                    }
                    this.UpdateLastReadInfo();
                }
            }
            else
            {
                // Failed status reads are counted. Only after more than 0x23 of them while
                // installing, or STATUSUPDATEINSTALLINSEC otherwise, does the tick react: a
                // vanished COM port disconnects, and a present one makes the task give up.
                if (this.ModbusErrorCounter++ > ((this.iDeviceStatus == (int)DeviceStatus.DeviceInProgressInstalling) ? 0x23 : STATUSUPDATEINSTALLINSEC))
                {
                    if (!this.IsCOMPortThere())
                    {
                        this.OnDisConnect();
                    }
                    else
                    {
                        this.iDeviceStatus = (this.iDeviceTask = DeviceGivingUp);
                        this.iDeviceRetryCounter = 0;
                        this.UpdateTick = this.ReadingUpdateInSec;
                        this.UpdateDeviceStatus(DeviceNoChange);
                    }
                }
            }
        }

        /// <summary>
        /// Shuts down in order. It stops the timer so no tick reaches the device, asks the search
        /// thread to end and waits about 10 s for it, and aborts it if it is still alive. It then
        /// stops the worker, saves settings, and closes the host link last.
        /// </summary>
        private void OnAppExit(object sender, ExitEventArgs e)
        {
            this._dispatcherTimer.Stop();
            if ((this.SearchThread != null) && this.SearchThread.IsAlive)
            {
                this.bSearchThreadAborting = true;
                int i = 100;
                do
                {
                    Thread.Sleep(100);
                }
                while ((i-- >= 0) && this.SearchThread.IsAlive);
                if (this.SearchThread.IsAlive)
                {
                    this.SearchThread.Abort();
                }
                this.SearchThread = null;
            }
            this.StopWorkerThread();
            this.SaveINIFile();
            if (this._MyECHost != null)
            {
                this._MyECHost.Close();
            }
        }

        /// <summary>
        /// Starts an OCR reading, or with Shift held writes the device image to BMP in the XML
        /// log's folder. The Shift path acts only when both the XML and BMP log boxes are checked
        /// and the XML log file is defined; otherwise it does nothing. A normal read waits for the
        /// previous action and sends ActionOCR, then sets UpdateTick 5 and Timeout 8 so the timer
        /// polls the result.
        /// </summary>
        private void OnRead(object sender, RoutedEventArgs e)
        {
            if (this._MyECHost != null)
            {
                if (Keyboard.IsKeyDown(Key.RightShift) || Keyboard.IsKeyDown(Key.LeftShift))
                {
                    bool? isChecked = this.Log2XML.IsChecked;
                    // GetValueOrDefault() && HasValue is true only for a checked box; a null state
                    // counts as unchecked.
                    if ((isChecked.GetValueOrDefault() && isChecked.HasValue) && this.IsFileDefined(this.XMLLogFile))
                    {
                        isChecked = this.Log2BMP.IsChecked;
                        if (isChecked.GetValueOrDefault() && isChecked.HasValue)
                        {
                            this._MyECHost.Log2BMPFile(Path.GetDirectoryName(this.XMLLogFile), true);
                            return;
                        }
                    }
                }
                else
                {
                    this.UpdateDeviceStatus((int)DeviceStatus.DeviceInProgressReading);
                    if (this.WaitforActionDone())
                    {
                        if (0L == this._MyECHost.GetSerialID())
                        {
                            this._MyECHost.GetSerialID();
                        }
                        this._MyECHost.GetButtonCount();
                        // Developer mode passes false to ActionOCR, and every other mode passes
                        // true. A -1 return disconnects when the COM port is gone; if the port
                        // still exists, the reading is counted and polled anyway.
                        if (-1 == this._MyECHost.ActionOCR(this.m_bDeveloperMode ? false : true))
                        {
                            if (!this.IsCOMPortThere())
                            {
                                this.OnDisConnect();
                                return;
                            }
                        }
                        else
                        {
                            this.ModbusErrorCounter = 0;
                        }
                        this.iOCRReadingCounter++;
                        this.NewEventPackage(ECWin.Properties.Resources.ACTION_NEWREADING, ECWin.Properties.Resources.ACTION_WAITING, "");
                        this.UpdateTick = 5;
                        this.Timeout = 8;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the device's OCR counter, or 0 with no host link; the digits value is read and
        /// discarded.
        /// </summary>
        private int GetDevicePictureCounter()
        {
            int counter = 0;
            int digits = 0;
            if (this._MyECHost != null)
            {
                this._MyECHost.GetResultOCRStat(ref counter, ref digits);
            }
            return counter;
        }

        /// <summary>
        /// Starts an OCR installation. Shift sets InstallwithLogging to 1 plus the LOGCOLOR_AS_BMP
        /// flag, and Left Ctrl with it masks the value to its LOGCOLOR_MASK bits, which
        /// DispatcherTimerTick uses as the picture target. Device status 2, logged as ongoing by
        /// UpdateECDeviceTasks, first acknowledges the copy and aborts the current OCR. realign and
        /// offset stay 0, so ActionOCRInstallation gets false for both.
        /// </summary>
        private void OnInstall(object sender, RoutedEventArgs e)
        {
            int realign = 0;
            int offset = 0;
            this.InstallwithLogging = 0;
            if (Keyboard.IsKeyDown(Key.RightShift) || Keyboard.IsKeyDown(Key.LeftShift))
            {
                this.InstallwithLogging++;
                this.InstallwithLogging |= LOGCOLOR_AS_BMP;
                if (Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    this.InstallwithLogging &= LOGCOLOR_MASK;
                }
            }
            if (this._MyECHost != null)
            {
                this.Reset7SegmentDisplay();
                this.UpdateDeviceStatus((int)DeviceStatus.DeviceInProgressInstalling);
                int deviceStatus = 0;
                if ((this._MyECHost.GetStatus(ref deviceStatus) == 0) && (deviceStatus == 2))
                {
                    this._MyECHost.BMPCopyDone();
                    if (this._MyECHost.ActionOCRAbort() == 0)
                    {
                        this.ModbusErrorCounter = 0;
                    }
                }
                if (this._MyECHost.ActionOCRInstallation(this.InstallwithLogging > 0, realign > 0, offset > 0) == 0)
                {
                    this.ModbusErrorCounter = 0;
                }
                // The timer polls the installation after STATUSUPDATEINSTALLINSEC ticks and gives
                // up once the running retries exceed 4.
                this.NewEventPackage(ECWin.Properties.Resources.ACTION_INSTALLATION, ECWin.Properties.Resources.ACTION_WAITING, "");
                this.UpdateTick = STATUSUPDATEINSTALLINSEC;
                this.Timeout = 4;
            }
        }

        /// <summary>
        /// Sends no device command. It sets the in-progress status, logs the start under an
        /// OEM-dependent title, and sets the poll timing, with Timeout 30 against 4 for the OCR
        /// installation.
        /// </summary>
        private void OnInstallwMBus(object sender, RoutedEventArgs e)
        {
            if (this._MyECHost != null)
            {
                this.UpdateDeviceStatus((int)DeviceStatus.DeviceInProgressInstallingCsp);
                this.NewEventPackage((this.m_OEMCompany == (uint)OEMConfig.CompanySpezialCSP) ? ECWin.Properties.Resources.ACTION_CSPINSTALLATION : ECWin.Properties.Resources.ACTION_WMBUSINSTALLATION, ECWin.Properties.Resources.ACTION_WAITING, "");
                this.UpdateTick = STATUSUPDATEINSTALLINSEC;
                this.Timeout = 30;
            }
        }

        /// <summary>
        /// Returns the ID register from the OMS config when UseMBusIDReg is set, otherwise the
        /// host's ident number; with no host link it returns 0.
        /// </summary>
        private long GetwMBUSIdentNumber()
        {
            long wMbusIdentNumber = 0L;
            if (this._MyECHost != null)
            {
                DeviceConfigStruct outputdata = new DeviceConfigStruct(true);
                this._MyECHost.ActionGetSetOMSConfig(ref outputdata.DeviceType, ref outputdata.UseMBusIDReg, ref outputdata.MBusIDReg, ref outputdata.ManInst, ref outputdata.Encrypt, ref outputdata.RfEnabled, ref outputdata.OMSEnabled, ref outputdata.PacketType, ref outputdata.OBISCode, ref outputdata.TxPeriod, false);
                if (outputdata.UseMBusIDReg)
                {
                    wMbusIdentNumber = outputdata.MBusIDReg;
                }
                else
                {
                    wMbusIdentNumber = this._MyECHost.GetwMBUSIdentNumber(true);
                }
            }
            return wMbusIdentNumber;
        }

        /// <summary>
        /// Reports whether the OMS config has RF enabled; a cable version or a missing link gives
        /// false.
        /// </summary>
        private bool IswMBusEnabled()
        {
            bool found = false;
            if (this._MyECHost != null)
            {
                if (this._MyECHost.IsCableVersion())
                {
                    return found;
                }
                DeviceConfigStruct outputdata = new DeviceConfigStruct(true);
                this._MyECHost.ActionGetSetOMSConfig(ref outputdata.DeviceType, ref outputdata.UseMBusIDReg, ref outputdata.MBusIDReg, ref outputdata.ManInst, ref outputdata.Encrypt, ref outputdata.RfEnabled, ref outputdata.OMSEnabled, ref outputdata.PacketType, ref outputdata.OBISCode, ref outputdata.TxPeriod, false);
                if (outputdata.RfEnabled)
                {
                    found = true;
                }
                else
                {
                    found = false;
                }
            }
            return found;
        }

        /// <summary>
        /// Refreshes the 7-segment display and, when RF is enabled, the OMS status.
        /// </summary>
        private void OnStatus(object sender, RoutedEventArgs e)
        {
            if (this._MyECHost != null)
            {
                this.Update7SegmentDisplay(false);
                if (this.IswMBusEnabled())
                {
                    this.DisplayOMSStatus();
                }
            }
        }

        /// <summary>
        /// The baud-rate field also carries WIREDMBUSMODE bits; Modbus means those bits are not all
        /// set.
        /// </summary>
        private bool IsModBus()
        {
            return ((this.m_BaudRate & WIREDMBUSMODE) != WIREDMBUSMODE);
        }

        /// <summary>
        /// With a host link and a COM port above 0, the device is configured; otherwise the search
        /// settings are.
        /// </summary>
        private void OnConfig(object sender, RoutedEventArgs e)
        {
            if ((this._MyECHost != null) && (this.m_ComPort > 0))
            {
                this.OnConfigDevice(sender, e);
            }
            else
            {
                this.OnConfigSearch(sender, e);
            }
        }

        /// <summary>
        /// Only an OK answer copies the new search settings, saves the INI file and rebuilds the
        /// dialog; cancel or close changes nothing.
        /// </summary>
        private void OnConfigSearch(object sender, RoutedEventArgs e)
        {
            SearchConfigDialog dlg = new SearchConfigDialog(this.m_SearchMode, this.m_SearchBaud, this.m_SearchParity, this.m_SearchStopbit, this.m_SearchProt, this.m_SearchSlaveAdr)
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            bool? bAnswer = dlg.ShowDialog();
            if (bAnswer.GetValueOrDefault() && bAnswer.HasValue)
            {
                this.m_SearchMode = dlg.New_Mode;
                this.m_SearchSlaveAdr = dlg.New_SlaveAddress;
                this.m_SearchProt = dlg.New_Protocol;
                this.m_SearchBaud = dlg.New_Baudrate;
                this.m_SearchParity = dlg.New_Parity;
                this.m_SearchStopbit = dlg.New_Stopbit;
                this.SaveINIFile();
                this.InitDialog();
            }
        }

        /// <summary>
        /// Compares "COM" plus the port number with the system's port names, exactly and
        /// case-sensitively; e.g. port 3 matches only "COM3".
        /// </summary>
        private bool IsCOMPortThere()
        {
            string[] list = SerialPort.GetPortNames();
            string entry = string.Empty;
            string oldportname = "COM" + this.m_ComPort;
            bool found = false;
            for (int i = 0; i < list.Length; i++)
            {
                entry = (string) list.GetValue(i);
                if (oldportname.Equals(entry))
                {
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Only the return code -2 counts as fatal: it resets the cursor, shows an error dialog and
        /// returns true. Any other code returns false with no dialog.
        /// </summary>
        private bool CheckFatalErrorOnModbus(int ModbusReturn)
        {
            if (-2 == ModbusReturn)
            {
                Mouse.OverrideCursor = null;
                ConfirmDialog dlg2 = new ConfirmDialog(ECWin.Properties.Resources.MESSAGE_COMMUNICARTIONBROKEN, DialogButtons.OKCANCEL, false, DialogLevel.ERROR)
                {
                    Owner = Application.Current.MainWindow,
                    Title = ECWin.Properties.Resources.DIALOG_DEVICECONFIG,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                dlg2.ShowDialog();
                return true;
            }
            return false;
        }

        private void OnProductionWMBUS(object sender, RoutedEventArgs e)
        {
            DeviceConfigStruct inputdata = new DeviceConfigStruct(true);
            this.LoadDeviceConfigFromXml(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase).Replace(@"file:\", ""), ECWin.Properties.Resources.TEXT_PRODUCTIONWMBUS, ref inputdata, true);
        }

        private void OnProductionMBUS(object sender, RoutedEventArgs e)
        {
            DeviceConfigStruct inputdata = new DeviceConfigStruct(true);
            this.LoadDeviceConfigFromXml(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase).Replace(@"file:\", ""), ECWin.Properties.Resources.TEXT_PRODUCTIONMBUS, ref inputdata, true);
        }

        private void OnProductionMODBUS(object sender, RoutedEventArgs e)
        {
            DeviceConfigStruct inputdata = new DeviceConfigStruct(true);
            this.LoadDeviceConfigFromXml(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase).Replace(@"file:\", ""), ECWin.Properties.Resources.TEXT_PRODUCTIONMODBUS, ref inputdata, true);
        }

        /// <summary>
        /// Serializes the config with XmlSerializer to FileName, replacing any existing file. Any
        /// exception shows an error dialog and returns false.
        /// </summary>
        private bool SaveDeviceConfigToXml(string FileName, DeviceConfigStruct DeviceConfigOutput)
        {
            try
            {
                XmlSerializer ser = new XmlSerializer(DeviceConfigOutput.GetType());
                StreamWriter file = new StreamWriter(FileName);
                ser.Serialize(file, DeviceConfigOutput);
                file.Close();
            }
            catch
            {
                Mouse.OverrideCursor = null;
                ConfirmDialog dlg2 = new ConfirmDialog(ECWin.Properties.Resources.MESSAGE_ERRORWRITEXMLFILE, DialogButtons.OKCANCEL, false, DialogLevel.ERROR)
                {
                    Owner = Application.Current.MainWindow,
                    Title = ECWin.Properties.Resources.DIALOG_DEVICECONFIG,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                dlg2.ShowDialog();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads a config from DirName\FileName and checks that its sThisVersion matches a fresh
        /// DeviceConfigStruct(true). On a mismatch it shows a dialog and returns false, although
        /// DeviceConfigOutput already holds the loaded data. With bWrite the current device values
        /// are read first, so OnConfigDeviceWriteNewValues gets both old and new values. Any
        /// exception, such as a missing file or bad XML, shows the read error and returns false.
        /// </summary>
        private bool LoadDeviceConfigFromXml(string DirName, string FileName, ref DeviceConfigStruct DeviceConfigOutput, bool bWrite)
        {
            try
            {
                XmlSerializer ser = new XmlSerializer(DeviceConfigOutput.GetType());
                using (FileStream file = new FileStream(DirName + @"\" + FileName, FileMode.Open))
                {
                DeviceConfigOutput = (DeviceConfigStruct) ser.Deserialize(file);
                file.Close();
                }
                DeviceConfigStruct helpData = new DeviceConfigStruct(true);
                // The version comparison is case-sensitive, since ignoreCase is false.
                if (string.Compare(helpData.sThisVersion, DeviceConfigOutput.sThisVersion, false) != 0)
                {
                    Mouse.OverrideCursor = null;
                    ConfirmDialog dlg2 = new ConfirmDialog(ECWin.Properties.Resources.MESSAGE_WRONGVERSIONXMLFILE, DialogButtons.OKCANCEL, false, DialogLevel.ERROR)
                    {
                        Owner = Application.Current.MainWindow,
                        Title = ECWin.Properties.Resources.DIALOG_DEVICECONFIG,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    dlg2.ShowDialog();
                    return false;
                }
                if (bWrite)
                {
                    DeviceConfigStruct helpData2 = new DeviceConfigStruct(true);
                    this.OnConfigDeviceReadValues(ref helpData2);
                    this.OnConfigDeviceWriteNewValues(helpData2, DeviceConfigOutput);
                }
            }
            catch
            {
                Mouse.OverrideCursor = null;
                ConfirmDialog dlg = new ConfirmDialog(ECWin.Properties.Resources.MESSAGE_ERRORREADXMLFILE, DialogButtons.OKCANCEL, false, DialogLevel.ERROR)
                {
                    Owner = Application.Current.MainWindow,
                    Title = ECWin.Properties.Resources.DIALOG_DEVICECONFIG,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                dlg.ShowDialog();
                return false;
            }
            return true;
        }
    }
}
