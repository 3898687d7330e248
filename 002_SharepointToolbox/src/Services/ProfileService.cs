/*
 * Manages named tenant profiles stored through ProfileRepository. Each change loads the full list,
 * edits it in memory and saves the full list back, with the profile name as the exact,
 * case-sensitive key. Add and rename refuse empty or duplicate names. Delete and update throw
 * KeyNotFoundException when the name is missing.
 */
using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Persistence;

namespace SharepointToolbox.Services;

public class ProfileService
{
    private readonly ProfileRepository _repository;

    public ProfileService(ProfileRepository repository)
    {
        _repository = repository;
    }

    public Task<IReadOnlyList<TenantProfile>> GetProfilesAsync() =>
        _repository.LoadAsync();

    public async Task AddProfileAsync(TenantProfile profile)
    {
        // Profiles are matched by exact, case-sensitive name, so a name already stored is refused.
        if (string.IsNullOrWhiteSpace(profile.Name))
            throw new ArgumentException("Profile name must not be empty.", nameof(profile));
        if (string.IsNullOrWhiteSpace(profile.TenantUrl)
            || !Uri.TryCreate(profile.TenantUrl, UriKind.Absolute, out _))
            throw new ArgumentException("TenantUrl must be a valid absolute URL.", nameof(profile));

        // Resolve a missing ClientId to empty.
        profile.ClientId ??= string.Empty;

        var existing = (await _repository.LoadAsync()).ToList();
        if (existing.Any(p => p.Name == profile.Name))
            throw new InvalidOperationException($"A profile named '{profile.Name}' already exists.");
        existing.Add(profile);
        await _repository.SaveAsync(existing);
    }

    public async Task RenameProfileAsync(string existingName, string newName)
    {
        var profiles = (await _repository.LoadAsync()).ToList();
        // The existence check runs before newName is validated, so a missing profile is reported
        // even when the new name is blank.
        var profile = profiles.FirstOrDefault(p => p.Name == existingName)
            ?? throw new KeyNotFoundException($"Profile '{existingName}' not found.");

        if (string.IsNullOrWhiteSpace(newName))
            throw new ArgumentException("Profile name must not be empty.", nameof(newName));
        // The profile itself is excluded from the duplicate check, so renaming a profile to its
        // current name succeeds.
        if (profiles.Any(p => p != profile && p.Name == newName))
            throw new InvalidOperationException($"A profile named '{newName}' already exists.");
        profile.Name = newName;
        await _repository.SaveAsync(profiles);
    }

    public async Task DeleteProfileAsync(string name)
    {
        var profiles = (await _repository.LoadAsync()).ToList();
        var profile = profiles.FirstOrDefault(p => p.Name == name)
            ?? throw new KeyNotFoundException($"Profile '{name}' not found.");

        profiles.Remove(profile);
        await _repository.SaveAsync(profiles);
    }

    public async Task UpdateProfileAsync(TenantProfile profile)
    {
        var profiles = (await _repository.LoadAsync()).ToList();
        // The profile is looked up by its name, so this method cannot rename. The stored object is
        // replaced whole, not merged.
        var idx = profiles.FindIndex(p => p.Name == profile.Name);
        if (idx < 0)
            throw new KeyNotFoundException($"Profile '{profile.Name}' not found.");

        profiles[idx] = profile;
        await _repository.SaveAsync(profiles);
    }
}
