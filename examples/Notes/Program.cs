/*
 * Starts a host that listens for SQS messages, then sends itself a "note" request naming a reply
 * queue, and polls that queue for up to 20 seconds for the reply with the same transaction id.
 * NoteHandler receives the request, uploads the text to the default S3 bucket and returns the
 * file's external URL. If the reply has no error, the last path segment of that URL is used to
 * download the file, which is then printed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using TelleRo.AmazonExtensions;
using TelleRo.AmazonExtensions.S3;
using TelleRo.AmazonExtensions.Sqs;

// Stores a text in S3 through a request to its own SQS queue, and prints the reply and the stored file.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
var aws = builder.Configuration.GetSection("Aws").Get<AwsConfiguration>();
builder.Services
    .AddSingleton(aws.SqsOptions)
    .AddSingleton(Options.Create(aws))
    .AddSingleton<IS3Storage, S3Storage<AwsConfiguration>>()
    .AddSqsClient()
    .AddSqsListener(typeof(Note).Assembly);
using var host = builder.Build();
await host.StartAsync();

var client = host.Services.GetRequiredService<ISqsClient>();
var replyQueue = builder.Configuration["ReplyQueue"];
var id = Guid.NewGuid();
await client.Send(new SqsMessage<MessageBody<Note>>
{
    Version = "1", Type = "note", TransactionId = id, ReplyTo = replyQueue, ReplyType = "note-stored",
    Data = new MessageBody<Note>(new Note { Text = args.FirstOrDefault() ?? "" })
});

// A second binding creates a separate configuration object, so its queue name can point at the
// reply queue without changing the one the host uses.
var replies = builder.Configuration.GetSection("Aws").Get<AwsConfiguration>();
replies.Sqs.QueueName = replyQueue;
using var replyClient = new SqsClient(replies.SqsOptions);
Amazon.SQS.Model.Message reply = null;
// Every received message is deleted whether it matches or not, so other replies on the queue are
// dropped.
for (var until = DateTime.UtcNow.AddSeconds(20); reply == null && DateTime.UtcNow < until;)
{
    foreach (var message in (await replyClient.Receive()).Messages)
    {
        await replyClient.Delete(message.ReceiptHandle);
        // Keeps an earlier match when a later message in the same batch has a different
        // transaction id.
        reply = message.MessageAttributes["transactionId"].StringValue == id.ToString() ? message : reply;
    }
}
if (reply == null)
{
    Console.WriteLine("No reply.");
    return 1;
}
Console.WriteLine($"Reply ({reply.MessageAttributes["type"].StringValue}): {reply.Body}");

var answer = Newtonsoft.Json.JsonConvert.DeserializeObject<MessageBody<string>>(reply.Body);
if (answer.Error == null)
{
    var saveAs = Path.GetTempFileName();
    // For example, a URL ending in ".../ab12.txt" gives the key "ab12.txt".
    await host.Services.GetRequiredService<IS3Storage>().DownloadFromDefBucket(answer.Data.Split('/').Last(), saveAs, default);
    Console.WriteLine($"Stored: {File.ReadAllText(saveAs)}");
}
await host.StopAsync();
return 0;

public class Note : IRequest<string>
{
    public string Text { get; set; }
}

public class NoteHandler : IRequestHandler<Note, string>
{
    private readonly IS3Storage _storage;

    public NoteHandler(IS3Storage storage)
    {
        _storage = storage;
    }

    [SqsMessage("note")]
    public async Task<string> Handle(Note request, CancellationToken token)
    {
        // With no command-line argument, the text is "", so the request fails with code 2000 and
        // nothing is stored.
        if (string.IsNullOrWhiteSpace(request.Text))
        {
            throw new ArgumentHandlerException(2000, "The note has no text.");
        }
        // The "N" format gives 32 hex digits with no hyphens, so each note gets its own key.
        var fileId = $"{Guid.NewGuid():N}.txt";
        await _storage.UploadToDefBucket(fileId, request.Text, token);
        return _storage.GetExternalUrl(fileId);
    }
}
