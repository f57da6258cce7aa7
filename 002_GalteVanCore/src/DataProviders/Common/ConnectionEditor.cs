using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using GalteVan.Core.Classes;
using GalteVan.Model.Model;
using Microsoft.EntityFrameworkCore;

namespace GalteVan.Core.DataProviders.Common;

/// <summary>
/// What Connections > New connection... and a connection's Edit... do, without their window: the
/// providers a connection can be made for, the browsable properties of the provider's options
/// class as a property grid shows them, and Save, which writes the Connections and
/// ConnectionOptions rows that Session.LoadConfiguredConnections reads.
/// </summary>
public sealed class ConnectionEditor
{
    private readonly ConnectionBase _connection;

    /// <summary>
    /// A new connection of the provider with this code, its options at their defaults.
    /// </summary>
    public ConnectionEditor(string providerCode)
    {
        ProviderCode = providerCode;
        var connectionType = Session.FindConnectionType(providerCode);
        Options = connectionType == null ? new ConnectionOptionsBase() : Session.CreateOptions(connectionType);
        Options.DataProvider = providerCode;
        Fields = ReadFields(Options);
    }

    /// <summary>
    /// A configured connection, its options as its rows store them.
    /// </summary>
    public ConnectionEditor(ConnectionBase connection)
    {
        _connection = connection;
        ProviderCode = connection.DataProvider;
        Options = Session.CreateOptions(connection.GetType());
        Options.Name = connection.Name;
        Options.DataProvider = connection.DataProvider;
        using (var context = Session.Instance.DbContextFactory.GetContext())
        {
            Session.ApplyOptions(Options, context.ConnectionOptions.Where(option => option.ConnectionId == connection.Id).ToList());
        }

        // Credentials that are not stored are the ones the connection holds for this run.
        if (!Options.SaveCredentials)
            CopyCredentials(connection.Options, Options);
        Fields = ReadFields(Options);
    }

    public string ProviderCode { get; }

    public ConnectionOptionsBase Options { get; }

    /// <summary>
    /// The options' browsable properties: the Main group first, then the others by name, each
    /// group in its Display order.
    /// </summary>
    public IReadOnlyList<ConnectionOptionField> Fields { get; }

    /// <summary>
    /// The DataProviders rows whose code names a connection class.
    /// </summary>
    public static IReadOnlyList<DataProvider> Providers()
    {
        using var context = Session.Instance.DbContextFactory.GetContext();
        return context.DataProviders.OrderBy(provider => provider.Id).AsEnumerable()
            .Where(provider => Session.FindConnectionType(provider.Code) != null)
            .ToList();
    }

    /// <summary>
    /// Takes the fields' texts into the options and stores them: the name and provider on the
    /// Connections row, each editable option but the name as a ConnectionOptions row (the
    /// Credential group, every value of it shown or not, only when Save credentials is on;
    /// otherwise all its rows are removed and the connection keeps the values in memory for this
    /// run). A new
    /// connection is then loaded into the session's list, with the typed credentials before it
    /// auto-connects; an edited one takes the name and options at once, and uses them from its
    /// next connect. Returns null when stored, else why it was refused (nothing is stored then).
    /// </summary>
    public string Save()
    {
        int providerId;
        using (var context = Session.Instance.DbContextFactory.GetContext())
        {
            providerId = context.DataProviders.Where(provider => provider.Code == ProviderCode).Select(provider => provider.Id).FirstOrDefault();
        }

        if (providerId == 0 || Session.FindConnectionType(ProviderCode) == null)
            return $"Unknown provider {ProviderCode}.";

        foreach (var field in Fields.Where(field => !field.IsReadOnly))
        {
            try
            {
                field.Descriptor.SetValue(Options, field.Descriptor.Converter.ConvertFromInvariantString(field.Text ?? string.Empty));
            }
            catch (Exception exception) when (exception is NotSupportedException or FormatException or ArgumentException)
            {
                return $"{field.DisplayName}: {exception.Message}";
            }
        }

        if (string.IsNullOrWhiteSpace(Options.Name))
            return "The connection needs a name.";

        Connection row;
        using (var context = Session.Instance.DbContextFactory.GetContext())
        {
            row = _connection == null
                ? context.Connections.Add(new Connection { DataProviderId = providerId }).Entity
                : context.Connections.Include(connection => connection.Options).Single(connection => connection.Id == _connection.Id);
            row.Name = Options.Name.Trim();
            var credentials = CredentialNames(Options);
            if (!Options.SaveCredentials)
                context.ConnectionOptions.RemoveRange(row.Options.Where(option => credentials.Contains(option.Name)).ToList());
            foreach (var descriptor in TypeDescriptor.GetProperties(Options).Cast<PropertyDescriptor>().Where(descriptor => credentials.Contains(descriptor.Name)
                         ? Options.SaveCredentials
                         : Fields.Any(field => field.Name == descriptor.Name && !field.IsReadOnly && field.Name != nameof(ConnectionOptionsBase.Name))))
            {
                var option = row.Options.FirstOrDefault(candidate => candidate.Name == descriptor.Name);
                if (option == null)
                    row.Options.Add(option = new ConnectionOption { Name = descriptor.Name });
                option.Value = descriptor.Converter.ConvertToInvariantString(descriptor.GetValue(Options));
            }

            context.SaveChanges();
        }

        if (_connection == null)
        {
            Session.Instance.LoadConfiguredConnections(loaded =>
            {
                if (loaded.Id == row.Id)
                    CopyCredentials(Options, loaded.Options);
            });
            return null;
        }

        _connection.Name = row.Name;
        _connection.Options.Name = row.Name;
        Session.ApplyOptions(_connection.Options, row.Options);
        CopyCredentials(Options, _connection.Options);
        return null;
    }

    private const string CredentialGroup = "Credential";

    /// <summary>
    /// The names of the options' Credential-group properties, shown in the dialog or not.
    /// </summary>
    internal static List<string> CredentialNames(ConnectionOptionsBase options)
    {
        return TypeDescriptor.GetProperties(options).Cast<PropertyDescriptor>()
            .Where(descriptor => (descriptor.Attributes[typeof(DisplayAttribute)] as DisplayAttribute)?.GetGroupName() == CredentialGroup)
            .Select(descriptor => descriptor.Name)
            .ToList();
    }

    /// <summary>
    /// Every Credential-group value, shown or not (through the property itself: a descriptor does
    /// not set a read-only one).
    /// </summary>
    private static void CopyCredentials(ConnectionOptionsBase from, ConnectionOptionsBase to)
    {
        foreach (var property in CredentialNames(to).Select(name => to.GetType().GetProperty(name)))
            property.SetValue(to, property.GetValue(from));
    }

    private static IReadOnlyList<ConnectionOptionField> ReadFields(ConnectionOptionsBase options)
    {
        return TypeDescriptor.GetProperties(options).Cast<PropertyDescriptor>()
            .Where(descriptor => descriptor.IsBrowsable)
            .Select(descriptor => new ConnectionOptionField(descriptor, options))
            .OrderBy(field => field.Group == "Main" ? 0 : 1)
            .ThenBy(field => field.Group)
            .ThenBy(field => field.Order)
            .ToList();
    }
}

/// <summary>
/// One browsable option: its Display name, group and order, whether it is read-only, and its
/// value as invariant text, which Save converts back to the property's type.
/// </summary>
public sealed class ConnectionOptionField
{
    public ConnectionOptionField(PropertyDescriptor descriptor, ConnectionOptionsBase options)
    {
        var display = descriptor.Attributes[typeof(DisplayAttribute)] as DisplayAttribute;
        Descriptor = descriptor;
        DisplayName = display?.GetName() ?? descriptor.Name;
        Group = display?.GetGroupName() ?? string.Empty;
        Order = display?.GetOrder() ?? 0;
        Text = descriptor.Converter.ConvertToInvariantString(descriptor.GetValue(options));
    }

    public PropertyDescriptor Descriptor { get; }

    public string Name => Descriptor.Name;

    public string DisplayName { get; }

    public string Group { get; }

    public int Order { get; }

    public bool IsReadOnly => Descriptor.IsReadOnly;

    public Type PropertyType => Descriptor.PropertyType;

    /// <summary>
    /// What a choice offers: the converter's standard values as Text shows them (an enum with
    /// display names, such as Rithmic's System, by those names), so Text is one of them.
    /// </summary>
    public IReadOnlyList<string> Choices => Descriptor.Converter.GetStandardValues()?.Cast<object>()
        .Select(value => Descriptor.Converter.ConvertToInvariantString(value)).ToList();

    public string Text { get; set; }
}
