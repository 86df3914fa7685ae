using System;
using BrimeRel.ViewModels;
using BrimeRel.Models;

namespace BrimeRel.Droid.DependencyServices
{
    public class ForegroundServiceListener : BrimeRel.DependencyServices.IForegroundServiceListener
    {
        private ForegroundService myForegroundService;
        private const string LTAG = "myForegroundServiceListener";
        private int spendTime = 0;
        private int remaining = App.currentActivity.Duration * 60;
        private bool endnotifsent = false;

        public ForegroundServiceListener(ForegroundService service)
        {
            myForegroundService = service;
        }

        //il appel l'API de ForegroundService Pour lui dire de réagir à X ou Y type d'évènement( sendNotif )
        public void OnBleDisconnect()
        {
            App.Log.Debug(LTAG, "OnBleDisconnect");
            if (!endnotifsent)
            {
                endnotifsent = true;
                myForegroundService.SendNotif(ForegroundService.eAlertType.BLE_DISCONNECTED, new byte[] { 255 });
            }
        }

        public void OnBleError(Exception e)
        {
            App.Log.Debug(LTAG, "OnBleError");
            if (!endnotifsent)
            {
                endnotifsent = true;
                myForegroundService.SendNotif(ForegroundService.eAlertType.BLE_ERROR, new byte[] { 254 });
            }
        }

        public void OnDataReceived(byte[] data)
        {
            if (data.Length < 1) return;
            if (Enum.IsDefined(typeof(eNotificationOpCode), (int)data[0]))
            {
                App.Log.Debug(LTAG, "Received :" + data.AsHexString());

                eNotificationOpCode opcode = (eNotificationOpCode)data[0];
                switch (opcode)
                {
                    case eNotificationOpCode.CONSOLE_STATE:
                        int consolestate = (int)data[1];
                        switch ((eConsoleBelvivexState)consolestate)
                        { 
                            case eConsoleBelvivexState.IDLE: // when Beldario console is Idle ( during the session or after his end )
                                
                                if (!endnotifsent) //condition is here to limit the sending of message 
                                {
                                    endnotifsent = true;
                                    if (remaining > 15) myForegroundService.SendNotif(ForegroundService.eAlertType.SESSION_STOP, data);
                                    else myForegroundService.SendNotif(ForegroundService.eAlertType.SESSION_END, new byte[] { (byte)eNotificationOpCode.SESSION_END });//if the session is at the end we receive an update of 0minute and we must avoid that 
                                }
                                break;
                            case eConsoleBelvivexState.ACTIVE: // when Beldario console is Active ( when session is paused )
                                int rem = remaining / 60;
                                if (rem > 255) rem = 255; //255 is max byte value
                                 myForegroundService.SendNotif(ForegroundService.eAlertType.SESSION_UPDATE, new byte[] { (byte)rem });
                                break;
                            case eConsoleBelvivexState.PAUSED:
                                endnotifsent = false;
                                break;
                            case eConsoleBelvivexState.SESSIONPAUSED: // when Beldario console is Sesssion Paused ( for breathing exercice )
                                myForegroundService.SendNotif(ForegroundService.eAlertType.SESSION_PAUSED, data);
                                break;
                            case eConsoleBelvivexState.SESSIONACTIVE: // when Beldario console is Session Active ( when user click on continue in app )
                                break;
                        }
                        break;
                    case eNotificationOpCode.ELAPSED_TIME:
                        spendTime++;
                        remaining = App.currentActivity.Duration * 60 - spendTime;
                        if (spendTime == App.currentActivity.Duration * 60)
                        {
                            App.Log.Debug("Beldario>>>ForegroundServiceListener", "spendTime == App.currentActivity.Duration");
                            if (!endnotifsent) //condition is here to limit the sending of message 
                            {
                                endnotifsent = true;
                                myForegroundService.SendNotif(ForegroundService.eAlertType.SESSION_END, new byte[] { (byte)eNotificationOpCode.SESSION_END });
                            }
                        }
                        else if (spendTime % 60 == 0)
                        {
                            int rem = remaining / 60;
                            if (rem > 255) rem = 255; //255 is max byte value
                            myForegroundService.SendNotif(ForegroundService.eAlertType.SESSION_UPDATE, new byte[] { (byte)rem });
                        }
                        break;
                    case eNotificationOpCode.SESSION_END:
                        if (!endnotifsent) 
                        {
                            endnotifsent = true;
                            myForegroundService.SendNotif(ForegroundService.eAlertType.SESSION_END, data);
                        }
                        break;
                    case eNotificationOpCode.MESSAGE_ERROR:
                        if (data.Length >= 2 && data[1] != 1) //0x01 is an information or warning but not an error
                        {
                            endnotifsent = true;
                            myForegroundService.SendNotif(ForegroundService.eAlertType.SESSION_ERROR, data);
                        }
                        break;
                }
            }
        }
    }
}
