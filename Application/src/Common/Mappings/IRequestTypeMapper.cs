/*
 * Contract that turns a request type name and its JSON text into a MediatR request object.
 */
using MediatR;

namespace Application.Common.Mappings;

public interface IRequestTypeMapper
{
    IBaseRequest MapRequest(string requestType, string requestJson);
}
