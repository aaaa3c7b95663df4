namespace Prirovia.Desktop.Migration;

// Chromium safeStorage format decisions without Windows APIs.
public enum SafeStorageFormat { V10AesGcm, V20AppBound, LegacyDpapi }
