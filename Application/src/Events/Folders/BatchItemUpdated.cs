/*
 * Concrete event signalling that a batch item changed, carrying all BatchItemBaseEvent properties.
 */
using Domain.Entities;

namespace Application.Events.Folders;

public class BatchItemUpdated(BatchItem item) : BatchItemBaseEvent(item);
