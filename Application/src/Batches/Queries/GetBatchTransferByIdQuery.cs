/*
 * Declares a mediator query that carries one batch id and expects a batch transfer DTO in return.
 */
using Application.Common.Interfaces;
using Application.Users;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using JetBrains.Annotations;
using Ardalis.GuardClauses;
using Application.Batches.Queries;

namespace Application.Batches.Queries;

public record GetBatchTransferByIdQuery(long BatchId) : IRequest<BatchTransferDto>;
