using System;
using System.Globalization;
using System.Threading;
using TruckAssistant.Stubs;
using Xunit;

namespace TruckAssistant.Tests {
    public class TelemetryTests {
        [Fact] public void LiveTelemetryGivesTheTripAfterSynchronising() {
            using (var game = new TelemetryWriter("Local\\Live")) {
                game.Speed = 90; game.Cruise = 80; game.Fuel = 200; game.Capacity = 400; game.Range = 500; game.Distance = 120000; game.RouteSeconds = 7200; game.GameMinutes = 600;
                var telemetry = new Telemetry("Local\\Live");
                game.Publish();
                Assert.Null(telemetry.Read(0)); Assert.Equal("Synchronisation", telemetry.Status);
                game.Publish();
                Trip trip = telemetry.Read(0.1);
                Assert.Equal("ETS2 connecté", telemetry.Status); Assert.True(telemetry.Fresh);
                Assert.Equal(90, trip.Speed, 3); Assert.Equal(80, trip.CruiseKmh); Assert.Equal(120000, trip.Distance);
                Assert.Equal(50, trip.Percent); Assert.Equal("12 h 00", trip.ArrivalClock);
                // A frozen stamp still gives the trip for 2.5, then the signal counts as lost.
                Assert.NotNull(telemetry.Read(1)); Assert.False(telemetry.Fresh);
                Assert.Null(telemetry.Read(3)); Assert.Equal("Signal interrompu", telemetry.Status);
            }
        }

        [Fact] public void GatesHoldBackTheTrip() {
            Assert.Null(new Telemetry("Local\\Nothing").Read(0));
            var absent = new Telemetry("Local\\Nothing"); absent.Read(0); Assert.Equal("En attente d’ETS2", absent.Status);
            using (var game = new TelemetryWriter("Local\\Gates")) {
                var telemetry = new Telemetry("Local\\Gates");
                game.Paused = true; game.Publish(); telemetry.Read(0); Assert.Equal("Jeu en pause", telemetry.Status);
                game.Paused = false; game.Revision = 11; game.Publish(); telemetry.Read(0); Assert.Equal("Révision 11 non prise en charge", telemetry.Status);
                game.Revision = 12; game.Active = false; game.Publish(); telemetry.Read(0); Assert.Equal("Télémétrie inactive", telemetry.Status);
                // No truck yet: no capacity, speed or route.
                game.Active = true; game.Publish(); telemetry.Read(0); game.Publish(); Assert.Null(telemetry.Read(0.1)); Assert.Equal("En attente du camion", telemetry.Status);
            }
        }

        [Fact] public void CruiseAndClockValues() {
            Assert.Equal(80, Telemetry.CruiseTarget(22.2222f)); Assert.Equal(0, Telemetry.CruiseTarget(0)); Assert.Equal(1, Telemetry.CruiseTarget(0.14f));
            Assert.Null(Telemetry.CruiseTarget(-3)); Assert.Null(Telemetry.CruiseTarget(float.NaN));
            using (var game = new TelemetryWriter("Local\\Clock")) {
                var telemetry = new Telemetry("Local\\Clock");
                game.Speed = -36; game.Capacity = 400; game.Scale = 500; game.Publish(); telemetry.Read(0); game.Publish();
                Trip trip = telemetry.Read(0.1);
                Assert.Equal(36, trip.Speed, 3); Assert.Equal(-1, trip.GameMinutes); Assert.Equal(0, trip.Scale);
            }
        }
    }

    public class TripTests {
        public TripTests() { Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("fr-FR"); }

        [Fact] public void DemoScenarios() {
            Trip trip = Trip.Demo(0);
            Assert.Equal(80, trip.CruiseKmh); Assert.Equal(0.405, trip.Progress.Value, 3);
            Assert.Equal("3 h", trip.Duration); Assert.Equal("17 h 15", trip.ArrivalClock); Assert.Equal("9 min 28 s", trip.RealDuration);
            Assert.True(Trip.Demo(1).Racing); Assert.Equal("Course", Trip.Demo(1).DriveMode); Assert.Equal("Réel", trip.DriveMode);
            Assert.True(Trip.Demo(2).Reserve); Assert.False(trip.Reserve);
            Assert.Equal("850", Trip.Demo(3).Remaining); Assert.Equal("40 s", Trip.Demo(3).RealDuration);
            Assert.Equal(1000, Trip.Demo(6).RouteSeconds);
        }

        [Fact] public void SpokenReport() {
            Assert.Equal("Tu roules à 76 kilomètres par heure. Il reste 238 kilomètres à parcourir. Encore 3 heures en jeu, arrivée prévue vers 17 h 15. Autonomie estimée à 642 kilomètres.", Trip.Demo(0).Summary());
            Assert.Equal("Camion à l’arrêt. Il reste 1,5 kilomètres à parcourir. Réservoir à 25 pour cent.", new Trip { Distance = 1500, Fuel = 100, Capacity = 400 }.Summary());
        }

        [Fact] public void EtaWording() {
            Assert.Equal("Encore 3 heures en jeu, arrivée prévue vers 17 h 15. À l’échelle actuelle, environ 9 minutes réelles.", Trip.Demo(0).Eta());
            Assert.Equal("Encore 1 heure et 1 minute en jeu.", new Trip { Distance = 1, RouteSeconds = 3660 }.Eta());
            Assert.Equal("Encore 1 minute en jeu. À l’échelle actuelle, moins d’une minute réelle.", new Trip { Distance = 1, RouteSeconds = 60, Scale = 2, GameMinutes = -1 }.Eta());
            Assert.StartsWith("Je n’ai pas de durée GPS", new Trip().Eta());
            Assert.Equal("1 h 02", new Trip { Distance = 1, RouteSeconds = 3725, Scale = 1 }.RealDuration);
            Assert.Equal("00 h 30", new Trip { Distance = 1, RouteSeconds = 3600, GameMinutes = 1410 }.ArrivalClock);
        }

        [Fact] public void RouteProgressTakesANewReference() {
            var progress = new RouteProgress(); var trip = new Trip { Distance = 200000 };
            progress.Update(trip, 0); Assert.Equal(0, trip.Progress);
            trip.Distance = 150000; progress.Update(trip, 1); Assert.Equal(0.25, trip.Progress);
            trip.Distance = 0; progress.Update(trip, 2); Assert.Null(trip.Progress);
            trip.Distance = 100000; progress.Update(trip, 8); Assert.Equal(0, trip.Progress);
            trip.Distance = 900; progress.Update(trip, 9); trip.Distance = 5000; progress.Update(trip, 10); Assert.Equal(0, trip.Progress);
        }
    }

    public class AlertTests {
        public AlertTests() { Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("fr-FR"); }

        [Fact] public void SpokenAlertsAlongARoute() {
            var alerts = new Alerts();
            var trip = new Trip { Speed = 105, Range = 900, Distance = 120000 };
            Assert.Equal("Tu es passé en course.", alerts.Check(trip, 0));
            trip.Speed = 80; trip.Distance = 99800;
            Assert.Null(alerts.Check(trip, 4));
            Assert.Equal("Encore 100 kilomètres avant l’arrivée.", alerts.Check(trip, 9));
            trip.Distance = 18000; Assert.Equal("Encore 18 kilomètres avant l’arrivée.", alerts.Check(trip, 20));
            trip.Distance = 800; Assert.Equal("Tu approches de ta destination. Encore 800 mètres.", alerts.Check(trip, 30));
            Assert.Null(alerts.Check(trip, 40));
        }

        [Fact] public void MilestonesOnFirstReadingAndLongerRoutes() {
            var alerts = new Alerts();
            Assert.Null(alerts.Check(new Trip { Distance = 48000, Range = 900 }, 0));
            Assert.Equal("Encore 20 kilomètres avant l’arrivée.", alerts.Check(new Trip { Distance = 19700, Range = 900 }, 10));
            // A pending milestone is dropped when the route grows past it.
            alerts.Check(new Trip { Distance = 9900, Range = 900 }, 11);
            Assert.Null(alerts.Check(new Trip { Distance = 10400, Range = 900 }, 20));
            Assert.Equal("Encore 10 kilomètres avant l’arrivée.", alerts.Check(new Trip { Distance = 9800, Range = 900 }, 30));
            var off = new Alerts { ArrivalEnabled = false, SpeedEnabled = false };
            Assert.Null(off.Check(new Trip { Distance = 800, Speed = 120, Range = 900 }, 0));
        }

        [Fact] public void FuelWarningsAreGivenOnceUntilRearmed() {
            var alerts = new Alerts();
            Assert.Equal("Il reste 238 kilomètres de trajet pour 96 kilomètres d’autonomie. Prévois un arrêt pour faire le plein.", alerts.Check(Trip.Demo(2), 0));
            Assert.Null(alerts.Check(Trip.Demo(2), 20));
            alerts.Check(Trip.Demo(0), 30);
            Assert.NotNull(alerts.Check(Trip.Demo(2), 40));
            Assert.Equal("Ton autonomie risque d’être juste pour arriver. Prévois un arrêt à la pompe.", new Alerts().Check(new Trip { Distance = 100500, Range = 100 }, 0));
            Assert.Equal("Pense à faire le plein. Il te reste environ 120 kilomètres d’autonomie.", new Alerts().Check(new Trip { Range = 119.5 }, 0));
            Assert.Null(new Alerts().Check(new Trip { Range = 119.5 }, 0, false));
            Assert.Null(new Alerts { RangeEnabled = false }.Check(Trip.Demo(2), 0));
        }

        [Fact] public void CooldownHoldsEverythingButRacing() {
            var alerts = new Alerts();
            alerts.Check(new Trip { Speed = 105, Distance = 120000, Range = 900 }, 0);
            Assert.Null(alerts.Check(new Trip { Speed = 80, Distance = 800, Range = 900 }, 5));
            Assert.Equal("Tu es passé en course.", alerts.Check(new Trip { Speed = 105, Distance = 800, Range = 900 }, 6));
            Assert.Equal("Tu approches de ta destination. Encore 800 mètres.", alerts.Check(new Trip { Speed = 100.99999, Distance = 800, Range = 900 }, 14.5));
        }
    }
}
