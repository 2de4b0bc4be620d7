namespace Application.Services;

public partial class BatchStatusService : IBatchStatusService
{
}
