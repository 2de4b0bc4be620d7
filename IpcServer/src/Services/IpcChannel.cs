/*
 * Converts between IPC messages and lines. Outgoing messages are serialized to JSON, encrypted by
 * IEncryptionService, suffixed with an end marker and written as one line through
 * IInputOutputService. Incoming lines go the other way: decrypt first, then deserialize.
 */
using Application.Services;
using Domain.Common;
using IpcServer.Helpers;
using IpcServer.Models;

namespace IpcServer.Services;

public class IpcChannel : IIpcChannel
{
    private readonly IEncryptionService _encryptionService;
    private readonly IInputOutputService _inputOutputService;

    public IpcChannel(IEncryptionService encryptionService, IInputOutputService inputOutputService)
    {
        _encryptionService = encryptionService;
        _inputOutputService = inputOutputService;
    }

    public Task<string> ReadInputAsync()
    {
        return _inputOutputService.ReadLineAsync();
    }

    public TMessage DeserializeInput<TMessage>(string message) where TMessage : IpcMessage
    {
        var decodedMessage = DecodeMessage<TMessage>(message);
        // Reached for null input, or when the decrypted JSON deserializes to null, such as the
        // literal null.
        if (decodedMessage == null)
        {
            throw new InvalidOperationException("Message is null");
        }

        return decodedMessage;
    }

    public void WriteOutput<TMessage>(TMessage message) where TMessage : IpcMessage
    {
        // The suffix marks where each encrypted message ends for whatever reads this output.
        _inputOutputService.WriteLineAsync(EncodeMessage(message) + "@@END_MESSAGE@@");
    }

    private TMessage DecodeMessage<TMessage>(string message) where TMessage : IpcMessage
    {
        if (message == null)
        {
            // Returning null here makes DeserializeInput throw InvalidOperationException, although
            // RunAsync already treats a null line as termination.
            return null;
        }

        var decodedMessage = Decode(message);
        return DeserializeMessage<TMessage>(decodedMessage);
    }

    private string EncodeMessage<TMessage>(TMessage message) where TMessage : IpcMessage
    {
        return Encode(JsonHelper.Serialize(message));
    }

    private string Encode(string plainText)
    {
        return _encryptionService.Encrypt(plainText);
    }

    private string Decode(string base64EncodedData)
    {
        return _encryptionService.Decrypt(base64EncodedData);
    }

    private TMessage DeserializeMessage<TMessage>(string message) where TMessage : IpcMessage
    {
        return JsonHelper.Deserialize<TMessage>(message);
    }
}
