/*
 * Drives the app's state machine on a 50 ms timer. On the ANT connect page or the main page, each
 * tick reinitialises the ANT connector and pushes heart rate, power and device status into the
 * page by script. During a ride, each tick advances the current Route instead. UpdateGameState
 * picks the state from the page URL, and ChangeGameState applies the main-page side effects. The
 * Player is built once in the constructor and shared by every Route created later.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Timers;
using VWC.ANT;
using VWC.Controls;

namespace VWC.Components
{
    public class Game
    {
        private DateTime lastTick;
        private System.Timers.Timer GlobalTimer;
        /// <summary>
        /// Set while a tick body runs, so a timer event that arrives before the previous tick
        /// finishes returns at once instead of overlapping it.
        /// </summary>
        private bool TickRunning = false;

        private ANT_BikePower ANT_Connector;
        private Route myRoute;
        private Player myPlayer;

        private GameState CurrentState;

        public Game()
        {
            ANT_Connector = ANT_BikePower.GetInstance();
            myPlayer = new Player(ANT_Connector);
            GlobalTimer = new System.Timers.Timer();
            // System.Timers.Timer raises Elapsed on a pool thread, so Tick runs off the UI thread.
            GlobalTimer.Interval = 50;
            GlobalTimer.Elapsed += Tick;
            GlobalTimer.AutoReset = true;
            GlobalTimer.Start();
            lastTick = DateTime.Now;
            CurrentState = GameState.Login;
        }

        public void Shutdown()
        {
            StopTick();
            ANT_Connector.Shutdown();
        }

        public void Tick(object source, ElapsedEventArgs e)
        {
            if (TickRunning)
                return;

            TickRunning = true;
            switch (CurrentState)
            {
                case GameState.Login: break;
                case GameState.ANTConnect: UpdateAntDevices(); break;
                case GameState.MainPage: UpdateAntDevices(); break;
                case GameState.GameRoute:
                    // myRoute is only assigned in UpdateGameState when a game.php URL is seen, and
                    // that is also what sets this state.
                    myRoute.Tick();
                    break;
            }
            TickRunning = false;
        }

        private void UpdateAntDevices()
        {
            ANT_Connector.Init();
            VirtualWorldCycle.EvaluateJavaScript("try {" +
                "VWC_ANT_SetHRInfo(" + ANT_Connector.GetCurrentHeartrate() + "," + ANT_Connector.GetHeartrateDeviceStatus() + ");" +
                "VWC_ANT_SetBPInfo(" + ANT_Connector.GetCurrentPower() + "," + ANT_Connector.GetBikeDeviceStatus() + ");" +
                "VWC_ANT_SetFQInfo(" + ANT_Connector.GetFEQDeviceStatus() + ")" +
                "} catch (e){}"
                );
        }

        public void ChangeGameState(GameState gs)
        {
            CurrentState = gs;

            if (gs == GameState.MainPage)
            {
                VirtualWorldCycle.getSingleton().LoadPage("GameDashboard.php");
                VirtualWorldCycle.getSingleton().GoFullscreen(true);
            }
        }

        public void UpdateGameState(string url)
        {
            GameState gsold = CurrentState;

            // The checks run in order and a later match wins, so a URL containing both game.php
            // and GameDashboard.php ends in MainPage.
            if (url.EndsWith("ANTconnect.php"))
                CurrentState = GameState.ANTConnect;

            if (url.Contains("game.php"))
            {
                // Each game.php navigation starts a fresh Route for the same Player.
                myRoute = new Route(myPlayer);
                
                CurrentState = GameState.GameRoute;
            }

            if (url.Contains("GameDashboard.php"))
            {
                VirtualWorldCycle.getSingleton().GoFullscreen(true);
                CurrentState = GameState.MainPage;
            }

            // Only a real transition calls ChangeGameState; a repeated URL for the current state
            // leaves it alone.
            if (CurrentState!= gsold)
                ChangeGameState(CurrentState);

        }

        public Player GetPlayer()
        {
            return myPlayer;
        }

        public Route GetRoute()
        {
            return myRoute;
        }

        public void StopTick()
        {
            TickRunning = false;
            GlobalTimer.Stop();
        }
    }
}
