/*
 * Base for SQLite row types: an auto-incrementing integer primary key with change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SQLite;

namespace Zenmetix.Vision.Model.Models;

public abstract class IdentifiableObject : ObservableObject
{
    [PrimaryKey] [AutoIncrement] public int Id { get; set; }
}
