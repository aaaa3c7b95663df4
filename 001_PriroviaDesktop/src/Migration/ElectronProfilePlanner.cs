/*
 * The role of a migrated profile and a migration item's status.
 */
namespace Prirovia.Desktop.Migration;

public enum ElectronRole { Controller, Host }

public enum MigrationItemStatus { Absent, Present, Verified, Invalid }
