/*
 * Abstraction over FilterEngine's WFP operations, called by Filter.Register and Unregister; the DI
 * module's IfNotRegistered lets another implementation take its place.
 */
using System;
using TordaRen.Service.NetworkFiltering.Models;
using TordaRen.Service.NetworkFiltering.Models.Filters;

namespace TordaRen.Service.NetworkFiltering.Engine;

interface IFilterEngine
{
    void CreateFilter(Filter filter, bool persistent, bool throwIfAlreadyExists = true, bool permanentSublayer = false);
    void DeleteFiltersIfExist(ReadOnlySpan<Guid> filterKeys);
    bool HasPermanentFilters();
    Guid AddProviderContext(Guid contextKey, ReadOnlySpan<byte> contextData, bool persistent);
    void DeleteProviderContext(Guid contextKey);
    void EnsureCalloutRegistered(Guid calloutKey, Guid applicableLayerKey, DisplayData displayData);
}
