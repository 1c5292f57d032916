/*
 * Adds and removes Explorer context-menu entries that launch this executable with --convert and
 * the clicked file's path. Everything is written under the current user's registry hive, so no
 * elevation is needed. Each entry is a verb key under SystemFileAssociations for .dwg, .dxf or
 * .pdf. Both public methods use the same extension and verb pairs, so unregistering deletes what
 * registering wrote. Registry errors in either method are swallowed.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace CadConverter.Services;

/// <summary>
/// Windows 资源管理器右键菜单注册服务，为 CAD/PDF 文件添加转换命令。
/// </summary>
internal static class ShellIntegration
{
    private const string CompanyKey = "CadConverter";

    /// <summary>
    /// 注册所有右键菜单，per-user 安装（HKCU 注册），无需管理员权限。
    /// </summary>
    public static void RegisterContextMenus()
    {
        try
        {
            // The path is resolved once and wrapped in quotes in each command so that paths with
            // spaces survive. The shell substitutes %1 with the selected file.
            string exePath = GetExePath();

            // CAD -> PDF
            RegisterVerbForExtension(".dwg", "CadConverter_CadToPdf", "转换为 PDF", $"\"{exePath}\" --convert CadToPdf \"%1\"");
            RegisterVerbForExtension(".dwg", "CadConverter_CadToImage", "转换为 图片", $"\"{exePath}\" --convert CadToImage \"%1\"");
            RegisterVerbForExtension(".dxf", "CadConverter_CadToPdf", "转换为 PDF", $"\"{exePath}\" --convert CadToPdf \"%1\"");
            RegisterVerbForExtension(".dxf", "CadConverter_CadToImage", "转换为 图片", $"\"{exePath}\" --convert CadToImage \"%1\"");

            // PDF -> CAD
            RegisterVerbForExtension(".pdf", "CadConverter_PdfToCad", "转换为 CAD", $"\"{exePath}\" --convert PdfToCad \"%1\"");
        }
        catch
        {
            // Registration failure is non-fatal; ignore silently
        }
    }

    /// <summary>
    /// 注销所有右键菜单。
    /// </summary>
    public static void UnregisterContextMenus()
    {
        try
        {
            UnregisterVerbForExtension(".dwg", "CadConverter_CadToPdf");
            UnregisterVerbForExtension(".dwg", "CadConverter_CadToImage");
            UnregisterVerbForExtension(".dxf", "CadConverter_CadToPdf");
            UnregisterVerbForExtension(".dxf", "CadConverter_CadToImage");
            UnregisterVerbForExtension(".pdf", "CadConverter_PdfToCad");
        }
        catch
        {
            // Unregistration failure is non-fatal; ignore silently
        }
    }

    private static void RegisterVerbForExtension(string ext, string verbKey, string menuText, string command)
    {
        // 写入 HKCU\Software\Classes\SystemFileAssociations\{ext}\shell\{verbKey}
        string keyPath = $@"Software\Classes\SystemFileAssociations\{ext}\shell\{verbKey}";

        using RegistryKey? key = Registry.CurrentUser.CreateSubKey(keyPath);
        // CreateSubKey opens the key if it already exists, so registering again overwrites the
        // text, icon and command instead of failing.
        if (key is null) return;
        // An empty value name sets the key's default value, which the shell shows as the menu
        // text.
        key.SetValue("", menuText);
        key.SetValue("Icon", GetExePath());

        using RegistryKey? commandKey = key.CreateSubKey("command");
        if (commandKey is null) return;
        commandKey.SetValue("", command);
    }

    private static void UnregisterVerbForExtension(string ext, string verbKey)
    {
        string keyPath = $@"Software\Classes\SystemFileAssociations\{ext}\shell";

        using RegistryKey? shellKey = Registry.CurrentUser.OpenSubKey(keyPath, writable: true);
        if (shellKey is null) return;

        // Deletes the verb together with its command subkey. A verb that was never registered is
        // skipped without an error.
        shellKey.DeleteSubKeyTree(verbKey, throwOnMissingSubKey: false);
    }

    private static string GetExePath()
    {
        // ProcessPath can be null. The fallback assumes the executable sits in the base directory
        // under the name CadConverter.exe.
        string? path = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(path))
            return path;
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CadConverter.exe");
    }
}
