using System.Collections.Concurrent;
using Newtonsoft.Json;
using NLog;

namespace TelraVan.Utils;

/// <summary>
/// A queue of entities filled by the player and emptied by one background consumer that logs
/// each entity in the order it was added.
/// </summary>
public class WebEntityQueue<T>
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly BlockingCollection<T> _entities = new BlockingCollection<T>();
    private Task _consumer = Task.CompletedTask;

    public void Enqueue(T entity)
    {
        _entities.Add(entity);
    }

    /// <summary>
    /// Starts the consumer; the returned task ends once CompleteAdding was called and the queue is
    /// empty.
    /// </summary>
    public Task ConsumeAsync()
    {
        _consumer = Task.Factory.StartNew(Consume, TaskCreationOptions.LongRunning);
        return _consumer;
    }

    public void CompleteAdding()
    {
        _entities.CompleteAdding();
    }

    public void WaitForThreadToFinish()
    {
        _consumer.Wait();
    }

    private void Consume()
    {
        foreach (T entity in _entities.GetConsumingEnumerable())
        {
            Logger.Info("{0}", JsonConvert.SerializeObject(entity));
        }
    }
}
