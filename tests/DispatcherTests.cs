using System.Collections.Generic;
using TotalImport;
using Xunit;

namespace Tests
{
    public class DispatcherTests
    {
        [Fact]
        public void StartOnEmptyQueueStartsAndFinishesTheBatch()
        {
            Dispatcher dispatcher = new Dispatcher(new Data(), new SonyChangerController());
            List<string> events = new List<string>();
            dispatcher.BatchStarted += delegate { events.Add("started"); };
            dispatcher.BatchFinished += delegate { events.Add("finished"); };

            dispatcher.Start();

            Assert.Equal(new[] { "started", "finished" }, events);
        }
    }
}
