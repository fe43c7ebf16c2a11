using System.Text.Json;
using LLMProxy2.Models;

namespace LLMProxy2.Services;

public class DatabaseManager
{
    private readonly string _dbPath;
    private readonly object _lock = new();

    public DatabaseManager(string basePath)
    {
        _dbPath = Path.Combine(basePath, "database");
        Directory.CreateDirectory(_dbPath);
    }

    public List<CustomerAccount> GetAllCustomers()
    {
        var result = new List<CustomerAccount>();
        if (!Directory.Exists(_dbPath)) return result;

        foreach (var file in Directory.GetFiles(_dbPath, "*.json"))
        {
            try
            {
                var customer = LoadCustomerFromFile(file);
                if (customer != null) result.Add(customer);
            }
            catch { }
        }
        // Unreadable or malformed files are skipped silently, so one bad file never hides the
        // other accounts. Order is Priority, then Name.
        return result.OrderBy(c => c.Priority).ThenBy(c => c.Name).ToList();
    }

    public CustomerAccount? GetCustomer(string id)
    {
        var path = GetCustomerPath(id);
        if (!File.Exists(path)) return null;
        return LoadCustomerFromFile(path);
    }

    /// <summary>
    /// Each lookup reloads every account file, and loading can write migrated accounts back to
    /// disk. The first match in Priority/Name order wins when keys repeat.
    /// </summary>
    public CustomerAccount? GetCustomerByApiKey(string apiKey)
    {
        return GetAllCustomers().FirstOrDefault(c => c.ApiKey == apiKey);
    }

    public CustomerAccount? GetCustomerByEndpoint(string endpointPath)
    {
        // Matching ignores leading and trailing slashes and letter case, so "/Foo/" and "foo"
        // select the same account.
        var normalized = endpointPath.Trim('/').ToLowerInvariant();
        return GetAllCustomers().FirstOrDefault(c => c.EndpointPath.Trim('/').ToLowerInvariant() == normalized);
    }

    public bool SaveCustomer(CustomerAccount customer)
    {
        lock (_lock)
        {
            try
            {
                customer.UpdatedAt = DateTime.UtcNow;
                var json = JsonSerializer.Serialize(customer, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(GetCustomerPath(customer.Id), json);
                return true;
            }
            catch { return false; }
        }
    }

    public bool DeleteCustomer(string id)
    {
        lock (_lock)
        {
            try
            {
                var path = GetCustomerPath(id);
                if (File.Exists(path)) File.Delete(path);
                return true;
            }
            catch { return false; }
        }
    }

    public bool ApiKeyExists(string apiKey)
    {
        return GetAllCustomers().Any(c => c.ApiKey == apiKey);
    }

    /// <summary>
    /// Read, modify and save run under one lock, so concurrent updates for the same customer
    /// add up. False when the customer is unknown or the usage could not be saved.
    /// </summary>
    public bool UpdateQuotaUsage(string customerId, int requestCount, long tokenCount)
    {
        lock (_lock)
        {
            var customer = GetCustomer(customerId);
            if (customer == null) return false;

            var today = DateTime.UtcNow.Date;
            // The reset happens on the first update of a new UTC day, so the counters hold today's
            // usage only after this check.
            if (customer.LastResetDate < today)
            {
                customer.DailyTokensUsed = 0;
                customer.DailyRequestsUsed = 0;
                customer.LastResetDate = today;
            }

            customer.DailyTokensUsed += tokenCount;
            customer.DailyRequestsUsed += requestCount;
            customer.LastRequestTime = DateTime.UtcNow;
            return SaveCustomer(customer);
        }
    }

    /// <summary>
    /// Mutates the passed object on a day change but does not save it.
    /// </summary>
    public bool IsOverQuota(CustomerAccount customer)
    {
        var today = DateTime.UtcNow.Date;
        if (customer.LastResetDate < today)
        {
            customer.DailyTokensUsed = 0;
            customer.DailyRequestsUsed = 0;
            customer.LastResetDate = today;
        }
        // Reaching the quota exactly already counts as over, so a quota of 0 blocks every request.
        return customer.DailyTokensUsed >= customer.DailyTokenQuota ||
               customer.DailyRequestsUsed >= customer.DailyRequestQuota;
    }

    public List<KeywordMapping> GetKeywordMappings(string customerId)
    {
        // Keyword files share the directory with customer files and also match "*.json", so
        // GetAllCustomers tries to read them as accounts.
        var file = Path.Combine(_dbPath, $"keywords_{customerId}.json");
        if (!File.Exists(file)) return new List<KeywordMapping>();
        try
        {
            string json;
            lock (_lock) json = File.ReadAllText(file);
            return JsonSerializer.Deserialize<List<KeywordMapping>>(json) ?? new List<KeywordMapping>();
        }
        catch { return new List<KeywordMapping>(); }
    }

    public bool SaveKeywordMappings(string customerId, List<KeywordMapping> mappings)
    {
        lock (_lock)
        {
            try
            {
                var file = Path.Combine(_dbPath, $"keywords_{customerId}.json");
                var json = JsonSerializer.Serialize(mappings, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(file, json);
                return true;
            }
            catch { return false; }
        }
    }

    private string GetCustomerPath(string id) => Path.Combine(_dbPath, $"{id}.json");

    /// <summary>
    /// Load a customer account and migrate any values that reference
    /// backends that have since been removed from the program. Saves the
    /// migrated form back to disk when something actually changed.
    /// </summary>
    private CustomerAccount? LoadCustomerFromFile(string path)
    {
        // Read under the save lock, so a file being rewritten is never read half written.
        string json;
        lock (_lock) json = File.ReadAllText(path);
        var customer = JsonSerializer.Deserialize<CustomerAccount>(json);
        if (customer == null) return null;

        // Non-short-circuit | makes both migrations run even when the first already changed
        // something.
        bool changed = NormalizeBackend(customer, json)
                    | ApplyLegacyDefaults(customer, json);
        // Saving refreshes UpdatedAt, so a migrated account shows the load time as its update
        // time.
        if (changed) SaveCustomer(customer);

        return customer;
    }

    /// <summary>
    /// Accounts that saved the removed "lmstudio" selector fall back to
    /// "openai"; the endpoint path is untouched.
    /// </summary>
    private static bool NormalizeBackend(CustomerAccount customer, string json)
    {
        if (string.Equals(customer.BackendType, "lmstudio", StringComparison.OrdinalIgnoreCase))
        {
            customer.BackendType = "openai";
            // LM Studio defaulted the stateful cache on; carry that over for
            // accounts that never set the flag explicitly.
            if (!json.Contains("\"enableStatefulCache\"", StringComparison.OrdinalIgnoreCase))
                customer.EnableStatefulCache = true;
            return true;
        }

        // The DeepSeek backend was removed; an account that saved "deepseek"
        // keeps working as "openai".
        if (string.Equals(customer.BackendType, "deepseek", StringComparison.OrdinalIgnoreCase))
        {
            customer.BackendType = "openai";
            return true;
        }
        return false;
    }

    /// <summary>
    /// Older builds stored this account with no backend settings at all.
    /// Backfill each backend value that is missing from the stored JSON, and
    /// touch nothing that has been set explicitly.
    /// </summary>
    private static bool ApplyLegacyDefaults(CustomerAccount customer, string json)
    {
        // Only the account with this id receives the backfill. Every other account returns
        // unchanged.
        if (!string.Equals(customer.Id, "elremex", StringComparison.OrdinalIgnoreCase))
            return false;

        bool changed = false;
        // Absence is judged from the raw JSON rather than from the deserialized value, because a
        // missing property and a default value look the same after deserialization.
        bool hasBackendType = json.Contains("\"backendType\"", StringComparison.OrdinalIgnoreCase);

        if (!hasBackendType)
        {
            customer.BackendType = "openai";
            customer.EnableStatefulCache = true;
            changed = true;
        }

        if (!json.Contains("\"backendUrl\"", StringComparison.OrdinalIgnoreCase))
        {
            customer.BackendUrl = "http://127.0.0.1:1234";
            changed = true;
        }

        if (!json.Contains("\"backendModel\"", StringComparison.OrdinalIgnoreCase))
        {
            customer.BackendModel = "qwen/qwen3.6-35b-a3b";
            changed = true;
        }

        changed |= LmStudioModelIdNormalizer.UpgradeStoredAliases(customer);

        return changed;
    }
}
