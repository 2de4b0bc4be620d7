/*
 * Contract that exposes the current AppConfiguration entity through a read-only property.
 */
using Application.Common.Interfaces;
using Domain.Entities;

namespace Application.Services;

public interface IAppConfig
{
    AppConfiguration Current { get; }
}
